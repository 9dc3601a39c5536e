using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// Facts about this machine and the running program.
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// Built once, on first use of the class.
        /// </summary>
        public static SystemInfo Current { get; } = Create();

        public string ApplicationName { get; private set; }

        public Version ApplicationVersion { get; private set; }

        public string ApplicationLocation { get; private set; }

        public string DeviceSystemName { get; private set; }

        public string OperatingSystem { get; private set; }

        public Version OperatingSystemVersion { get; private set; }

        public string Platform { get; private set; }

        public string[] CommandLineArguments { get; private set; }

        /// <summary>
        /// Set by a host that is started with a configuration; null otherwise.
        /// </summary>
        public string ConfigurationArguments { get; set; }

        /// <summary>
        /// The .NET runtimes installed beside the running one.
        /// </summary>
        public Version[] InstalledDotNetVersions { get; private set; }

        private static SystemInfo Create()
        {
            // The entry assembly can be null under some hosts; the executing assembly names the
            // application then.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var name = assembly.GetName();
            return new SystemInfo
            {
                ApplicationName = name.Name,
                ApplicationVersion = name.Version,
                ApplicationLocation = AppContext.BaseDirectory,
                DeviceSystemName = Environment.MachineName,
                OperatingSystem = RuntimeInformation.OSDescription,
                OperatingSystemVersion = Environment.OSVersion.Version,
                Platform = RuntimeInformation.ProcessArchitecture.ToString(),
                CommandLineArguments = Environment.GetCommandLineArgs().Skip(1).ToArray(),
                InstalledDotNetVersions = Directory.GetParent(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd(Path.DirectorySeparatorChar)).GetDirectories()
                    .Select(d => Version.TryParse(d.Name, out var version) ? version : null).Where(v => v != null).OrderBy(v => v).ToArray()
            };
        }
    }
}
