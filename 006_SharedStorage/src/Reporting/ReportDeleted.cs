namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Sent after a report and all its rows are deleted.
    /// </summary>
    public class ReportDeleted
    {
        public string ReportName { get; }
        public string TimelinePublishKey { get; }

        public ReportDeleted(string reportName, string timelinePublishKey)
        {
            ReportName = reportName;
            TimelinePublishKey = timelinePublishKey;
        }
    }
}
