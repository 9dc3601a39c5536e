/*
 * Pairs one report activity and a report group with a timeline publish key string.
 */
namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public class ActivityReaderWithTimelinePublishKeyResult
    {
        public string TimelinePublishKey { get; set; }

        public ActivityReportActivity ActivityReportActivity { get; set; }

        public ReportGroup ActivityReportGroup { get; set; }
    }
}
