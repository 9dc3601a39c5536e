using System.IO;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class GlobalAppSettingsSnapshotExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.DatabaseDirectory;
        }

        public static string TempDir(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.TempDirectory;
        }

        /// <summary>
        /// The folder of the logs: the "LogsDirectory" setting, else "Logs" in the database folder.
        /// </summary>
        public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot)
        {
            return Path.GetFullPath(snapshot.Get<string>("LogsDirectory") ?? Path.Combine(snapshot.DataDir(), "Logs"));
        }
    }
}
