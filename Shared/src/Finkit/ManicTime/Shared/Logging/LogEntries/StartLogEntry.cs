using Finkit.ManicTime.Shared.SystemInformation;

namespace Finkit.ManicTime.Shared.Logging.LogEntries
{
    /// <summary>
    /// What a log records when the program starts: the program and the machine it runs on.
    /// </summary>
    public class StartLogEntry
    {
        public StartLogEntry(SystemInfo systemInfo)
        {
            ApplicationName = systemInfo.ApplicationName;
            ApplicationVersion = systemInfo.ApplicationVersion?.ToString();
            DeviceSystemName = systemInfo.DeviceSystemName;
            OperatingSystem = systemInfo.OperatingSystem;
            Platform = systemInfo.Platform;
        }

        public string ApplicationName { get; }
        public string ApplicationVersion { get; }
        public string DeviceSystemName { get; }
        public string OperatingSystem { get; }
        public string Platform { get; }
    }
}
