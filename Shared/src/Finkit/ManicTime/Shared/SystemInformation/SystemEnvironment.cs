using System.Collections.Generic;
using Finkit.ManicTime.Shared.DeviceInformation;

namespace Finkit.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// What identifies the device and program that made a change: a set of named values, stored
    /// and compared as such.
    /// </summary>
    public class SystemEnvironment : Dictionary<string, string>
    {
        public string EnvironmentId
        {
            // The key is the property name, as in "DeviceName"; renaming a property changes the
            // stored key, so stored values no longer match.
            get { return GetValue(nameof(EnvironmentId)); }
            set { SetValue(nameof(EnvironmentId), value); }
        }

        public string DeviceName
        {
            get { return GetValue(nameof(DeviceName)); }
            set { SetValue(nameof(DeviceName), value); }
        }

        public string DeviceSystemName
        {
            get { return GetValue(nameof(DeviceSystemName)); }
            set { SetValue(nameof(DeviceSystemName), value); }
        }

        public string Application
        {
            get { return GetValue(nameof(Application)); }
            set { SetValue(nameof(Application), value); }
        }

        public string ApplicationVersion
        {
            get { return GetValue(nameof(ApplicationVersion)); }
            set { SetValue(nameof(ApplicationVersion), value); }
        }

        public string OperatingSystemName
        {
            get { return GetValue(nameof(OperatingSystemName)); }
            set { SetValue(nameof(OperatingSystemName), value); }
        }

        /// <summary>
        /// CreateCurrent never sets this.
        /// </summary>
        public string DeviceAddress
        {
            get { return GetValue(nameof(DeviceAddress)); }
            set { SetValue(nameof(DeviceAddress), value); }
        }

        /// <summary>
        /// CreateCurrent never sets this.
        /// </summary>
        public string DotNet
        {
            get { return GetValue(nameof(DotNet)); }
            set { SetValue(nameof(DotNet), value); }
        }

        /// <summary>
        /// The same value as OperatingSystemName.
        /// </summary>
        public string OperatingSystem
        {
            // Shares the "OperatingSystemName" key, so there is never a second entry.
            get { return OperatingSystemName; }
            set { OperatingSystemName = value; }
        }

        public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo deviceInfo)
        {
            // DeviceAddress and DotNet stay unset, so they are absent from the dictionary.
            return new SystemEnvironment
            {
                EnvironmentId = deviceInfo.EnvironmentId,
                DeviceName = deviceInfo.DeviceName,
                DeviceSystemName = systemInfo.DeviceSystemName,
                Application = systemInfo.ApplicationName,
                ApplicationVersion = systemInfo.ApplicationVersion?.ToString(),
                OperatingSystemName = systemInfo.OperatingSystem
            };
        }

        private string GetValue(string key)
        {
            // A missing key gives null, where the indexer would throw.
            return TryGetValue(key, out var value) ? value : null;
        }

        private void SetValue(string key, string value)
        {
            // Null removes the key, so the dictionary never holds null values and an unset value
            // compares the same as a missing one.
            if (value == null)
                Remove(key);
            else
                this[key] = value;
        }
    }
}
