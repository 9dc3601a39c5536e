namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The stored seconds for one time-table key.
    /// </summary>
    public class ActivityReportTime
    {
        public ActivityReportTimeKey Key { get; }
        public int TotalSeconds { get; }

        public ActivityReportTime(ActivityReportTimeKey key, int totalSeconds)
        {
            Key = key;
            TotalSeconds = totalSeconds;
        }
    }
}
