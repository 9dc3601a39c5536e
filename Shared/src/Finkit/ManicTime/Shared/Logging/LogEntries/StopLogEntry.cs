namespace Finkit.ManicTime.Shared.Logging.LogEntries
{
    /// <summary>
    /// What a log records when the program stops.
    /// </summary>
    public class StopLogEntry
    {
        public StopLogEntry(string applicationName, string applicationVersion)
        {
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
        }

        public string ApplicationName { get; }
        public string ApplicationVersion { get; }
    }
}
