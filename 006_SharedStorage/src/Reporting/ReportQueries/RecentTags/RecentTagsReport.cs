/*
 * Produces a newest-first list of recent tag combinations: GetAsync reads the latest group lists
 * for the given publish keys, merges them into one entry per group list, sorts by change sequence
 * and, when an allow list is given, keeps only matching combinations.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting.ActivityReport;

namespace Shared.Storage.Reporting.ReportQueries.RecentTags
{
    public class RecentTagsReport
    {
        private readonly IActivityReportDatabase _activityReportDatabase;

        public RecentTagsReport(IActivityReportDatabase activityReportDatabase)
        {
            _activityReportDatabase = activityReportDatabase;
        }

        public async Task<RecentTagsReportResult[]> GetAsync(GetRecentTagsQuery query, CancellationToken cancellationToken)
        {
            // Flattens every key's lists and groups by name, notes and list id, so a list seen
            // under several keys yields one result; each result takes its group's first
            // ChangeSequence.
            var result = (await _activityReportDatabase.GetLatestGroupListsAsync(query.TimelinePublishKeys, cancellationToken).ConfigureAwait(false))
                .SelectMany((KeyValuePair<string, RecentGroupListDbView[]> x) => x.Value)
                .GroupBy(x => new { Name = x.Name, Notes = x.Notes, GroupListId = x.GroupListId })
                .ToDictionary(g => new { Name = g.Key.Name, Notes = g.Key.Notes, GroupListId = g.Key.GroupListId }, g => g.ToArray())
                .Select(d => new RecentTagsReportResult { TagCombination = d.Key.Name, Notes = d.Key.Notes, ChangeSequence = d.Value.First().ChangeSequence })
                .OrderByDescending(t => t.ChangeSequence)
                .ToArray();

            // A null or empty allow list means no filtering.
            if (query.AllowedTagCombinations != null && query.AllowedTagCombinations.Length > 0)
            {
                result = FilterRecentTags(result, query.AllowedTagCombinations);
            }

            return result;
        }

        private RecentTagsReportResult[] FilterRecentTags(RecentTagsReportResult[] recentTags, string[] allowedTagCombinations)
        {
            return recentTags.Where(rt => IsAllowedTagCombination(rt.TagCombination, allowedTagCombinations)).ToArray();
        }

        private bool IsAllowedTagCombination(string tagCombination, string[] allowedTagCombinations)
        {
            // Matches exactly or as a leading tag followed by a comma, ignoring case: allowed
            // "client" keeps "Client" and "client,web" but not "clients".
            return allowedTagCombinations.Any(a => tagCombination.StartsWith(a + ",", System.StringComparison.OrdinalIgnoreCase) || tagCombination.Equals(a, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
