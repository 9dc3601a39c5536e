using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// Facts about this machine and the running program.
    /// </summary>
    public class SystemInfo
    {
        public static SystemInfo Current { get; } = Create();

        public string ApplicationName { get; private set; }

        public Version ApplicationVersion { get; private set; }

        public string ApplicationLocation { get; private set; }

        public string DeviceSystemName { get; private set; }

        public string OperatingSystem { get; private set; }

        private static SystemInfo Create()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var name = assembly.GetName();
            return new SystemInfo
            {
                ApplicationName = name.Name,
                ApplicationVersion = name.Version,
                ApplicationLocation = AppContext.BaseDirectory,
                DeviceSystemName = Environment.MachineName,
                OperatingSystem = RuntimeInformation.OSDescription
            };
        }
    }
}
