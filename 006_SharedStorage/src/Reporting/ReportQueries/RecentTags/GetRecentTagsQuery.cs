/*
 * Immutable parameter bundle for the recent-tags report: the timeline publish keys to read and the
 * tag combinations allowed through the filter.
 */
namespace Shared.Storage.Reporting.ReportQueries.RecentTags
{
    public class GetRecentTagsQuery
    {
        public string[] TimelinePublishKeys { get; }

        public string[] AllowedTagCombinations { get; }

        public GetRecentTagsQuery(string[] timelinePublishKeys, string[] allowedTagCombinations)
        {
            TimelinePublishKeys = timelinePublishKeys;
            AllowedTagCombinations = allowedTagCombinations;
        }
    }
}
