/*
 * Describes the host and application behind a diagnostics report, combining values from system
 * info, device info, the process and the data location. Each value whose source is null is left
 * null instead of throwing, so the object can always be built. The static Create is the only way
 * to construct it.
 */
using System.Diagnostics;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportSystem
    {
        public string EnvironmentId { get; }

        public string HostEnvironmentType { get; }

        public string ApplicationName { get; }

        public string ApplicationVersion { get; }

        public string ApplicationLocation { get; }

        public string DataLocation { get; }

        public string ConfigurationArguments { get; }

        public string[] CommandLineArguments { get; }

        public string OperatingSystem { get; }

        public string OperatingSystemVersion { get; }

        public string Platform { get; }

        public string[] InstalledDotNetVersions { get; }

        public string DeviceSystemName { get; }

        public DiagnosticsReportProcess Process { get; }

        private DiagnosticsReportSystem(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo,
            DeviceInfo deviceInfo, Process process, string dataLocation)
        {
            // The environment id comes from device info, not system info, so it is null whenever
            // the device lookup returned nothing.
            EnvironmentId = deviceInfo?.EnvironmentId;
            HostEnvironmentType = hostEnvironmentType.ToString();
            ApplicationName = systemInfo?.ApplicationName;
            ApplicationVersion = systemInfo?.ApplicationVersion?.ToString();
            ApplicationLocation = systemInfo?.ApplicationLocation;
            DataLocation = dataLocation;
            ConfigurationArguments = systemInfo?.ConfigurationArguments;
            CommandLineArguments = systemInfo?.CommandLineArguments;
            OperatingSystem = systemInfo?.OperatingSystem;
            OperatingSystemVersion = systemInfo?.OperatingSystemVersion?.ToString();
            Platform = systemInfo?.Platform;
            // Each installed .NET version is turned into text by DotNetVersionFormatter; a null
            // list stays null.
            InstalledDotNetVersions =
                systemInfo?.InstalledDotNetVersions?.Select(DotNetVersionFormatter.FormatDotNetVersion).ToArray();
            DeviceSystemName = systemInfo?.DeviceSystemName;
            // The process section is null when process is null or its properties cannot be read.
            Process = DiagnosticsReportProcess.Create(process);
        }

        public static DiagnosticsReportSystem Create(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo,
            DeviceInfo deviceInfo, Process process, string dataLocation)
        {
            return new DiagnosticsReportSystem(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation);
        }
    }
}
