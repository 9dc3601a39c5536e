using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries.GroupTotal;

namespace Shared.Storage.Reporting.ReportQueries.TopGroups
{
    /// <summary>
    /// The groups of the query's type with the most time, most first.
    /// </summary>
    public class TopGroupsReports
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public TopGroupsReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
        {
            _commonReportingQueries = commonReportingQueries;
            _activityReportDatabase = activityReportDatabase;
        }

        public async Task<TopGroupResult[]> GetAsync(GetGroupTotalQuery query, int? maxResultCount, CancellationToken cancellationToken)
        {
            var groupType = query.ReportQuery.GroupType ?? throw new System.ArgumentException(nameof(ReportGroupType));
            var hourQueryByTable = _commonReportingQueries.GetHourQueryByTable(query.FromDate, query.ToDate, !query.IsAllDaysOfWeek(), query.ReportQuery.ShiftDayStart);
            // The database applies maxResultCount here, so at most that many common ids come back.
            var hoursByCommonId = await _activityReportDatabase.GetTopGroupsTotalHoursByKeyAsync(query.ReportQuery.GetTimelinePublishKeys(), groupType, maxResultCount,
                hourQueryByTable, query.DaysOfWeek, query.HoursOfDay, query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);

            // Tag groups are looked up as common group lists and every other type as common
            // groups. Both are projected to the same shape so one pipeline serves both.
            var groups = groupType == ReportGroupType.Tag
                ? (await _activityReportDatabase.GetCommonGroupListsAsync(hoursByCommonId.Keys.ToArray(), cancellationToken).ConfigureAwait(false)).Select(g => new { g.CommonId, g.Key, g.Name })
                : (await _activityReportDatabase.GetCommonGroupsAsync(hoursByCommonId.Keys.ToArray(), cancellationToken).ConfigureAwait(false)).Select(g => new { g.CommonId, g.Key, g.Name });

            // The lookups return rows in their own order, so the result is sorted again by hours.
            // A common id that the lookup does not return is left out.
            return groups
                .Select(g => new TopGroupResult { Key = g.Key, Name = g.Name, TotalHours = hoursByCommonId[g.CommonId] })
                .OrderByDescending(g => g.TotalHours)
                .ToArray();
        }
    }
}
