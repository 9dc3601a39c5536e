namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A device as seen by one user: the same device used by two users is two sources.
    /// </summary>
    public static class TimelineDevice
    {
        public static string CreateId(string deviceName, int userId)
        {
            return $"{userId}/{deviceName}";
        }

        public static string CreateName(string deviceName, string userDisplayName)
        {
            return $"{deviceName} ({userDisplayName})";
        }
    }
}
