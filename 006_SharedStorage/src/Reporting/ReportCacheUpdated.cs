/*
 * Carries one changed cache entry to observers of ReportCache: the publish key it is stored under
 * and the report now held.
 */
namespace Shared.Storage.Reporting
{
    public class ReportCacheUpdated
    {
        public string TimelinePublishKey { get; }
        public Report Report { get; }

        public ReportCacheUpdated(string timelinePublishKey, Report report)
        {
            TimelinePublishKey = timelinePublishKey;
            Report = report;
        }
    }
}
