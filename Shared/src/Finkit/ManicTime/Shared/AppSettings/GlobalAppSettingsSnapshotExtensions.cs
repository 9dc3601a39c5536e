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
    }
}
