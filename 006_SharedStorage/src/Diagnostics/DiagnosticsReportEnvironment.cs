/*
 * Copies the identifying fields of a SystemEnvironment (environment id, device names, application
 * name and version) into an immutable diagnostics record.
 */
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportEnvironment
    {
        public string EnvironmentId { get; }

        public string DeviceSystemName { get; }

        public string DeviceName { get; }

        public string Application { get; }

        public string ApplicationVersion { get; }

        private DiagnosticsReportEnvironment(SystemEnvironment systemEnvironment)
        {
            EnvironmentId = systemEnvironment.EnvironmentId;
            DeviceSystemName = systemEnvironment.DeviceSystemName;
            DeviceName = systemEnvironment.DeviceName;
            Application = systemEnvironment.Application;
            ApplicationVersion = systemEnvironment.ApplicationVersion;
        }

        /// <summary>
        /// Returns null for a null environment, so a history entry or last update without an
        /// environment gets a null Environment property instead of an exception.
        /// </summary>
        public static DiagnosticsReportEnvironment Create(SystemEnvironment systemEnvironment)
        {
            if (systemEnvironment != null)
                return new DiagnosticsReportEnvironment(systemEnvironment);
            return null;
        }
    }
}
