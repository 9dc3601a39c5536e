/*
 * Answers total-hours questions for groups over the query's timelines. GetAsync returns a single
 * number of hours, either computed in the database over all groups of the type or summed from
 * per-group seconds for the given group ids. GetByDayAsync returns seconds per day, summed across
 * groups, and applies the weekday filter in memory.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.GroupTotal
{
    public class GroupTotalReports
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public GroupTotalReports(
            CommonReportingQueries commonReportingQueries,
            IActivityReportDatabase activityReportDatabase)
        {
            _commonReportingQueries = commonReportingQueries;
            _activityReportDatabase = activityReportDatabase;
        }

        public async Task<double> GetAsync(GetGroupTotalQuery query, System.Threading.CancellationToken cancellationToken)
        {
            var publishKeys = query.ReportQuery.GetTimelinePublishKeys();
            // No timelines means 0 hours. This return comes before the GroupType check, so a null
            // group type does not throw in that case.
            if (publishKeys.Length <= 0) return 0;

            // The flag is set only when some weekdays are excluded.
            var tableHourQueryByTables = _commonReportingQueries
                .GetHourQueryByTable(query.FromDate, query.ToDate, !query.IsAllDaysOfWeek(), 
                    query.ReportQuery.ShiftDayStart);

            if (query.ReportQuery.GroupType == null)
            {
                throw new ArgumentException(nameof(ReportGroupType), query.ReportQuery.GroupType?.ToString() ?? "");
            }

            // A null id list means all groups of the type, totaled by the database, with the
            // weekday and hour filters passed to it directly.
            if (query.CommonGroupIds == null)
            {
                return await _activityReportDatabase.GetGroupTotalHoursAsync(
                    publishKeys,
                    query.ReportQuery.GroupType.Value,
                    tableHourQueryByTables,
                    query.DaysOfWeek,
                    query.HoursOfDay,
                    query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);
            }

            var totals = await _activityReportDatabase.
                GetTotalSecondsByTimelinePublishKeysAsync(
                    publishKeys, 
                    query.CommonGroupIds,
                    query.ReportQuery.GroupType.Value,
                    tableHourQueryByTables,
                    query.DaysOfWeek,
                    query.HoursOfDay,
                    query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);
            
            // The per-key seconds are added and then converted, so 3600 plus 5400 seconds give 2.5
            // hours.
            return TimeSpan.FromSeconds(totals.Values.Sum()).TotalHours;
        }

        public async Task<System.Collections.Generic.Dictionary<DateTime, int>> GetByDayAsync(
            GetGroupTotalQuery query, 
            System.Threading.CancellationToken cancellationToken)
        {
            var publishKeys = query.ReportQuery.GetTimelinePublishKeys();
            // Returns an empty dictionary rather than null when there are no timelines.
            if (publishKeys.Length <= 0)
            {
                return new System.Collections.Generic.Dictionary<DateTime, int>();
            }

            // Unlike GetAsync, the flag here is always true.
            var tableHourQueryByTables = _commonReportingQueries
                .GetHourQueryByTable(query.FromDate, query.ToDate, true,
                    query.ReportQuery.ShiftDayStart);

            if (query.ReportQuery.GroupType == null)
            {
                throw new ArgumentException(nameof(ReportGroupType), query.ReportQuery.GroupType?.ToString() ?? "");
            }

            // Totals come back grouped by day. DaysOfWeek is not passed, so weekdays are filtered
            // afterwards.
            var totals = await _activityReportDatabase.GetTotalSecondsByGroupDayAsync(
                publishKeys,
                query.CommonGroupIds,
                query.ReportQuery.GroupType.Value,
                tableHourQueryByTables,
                GroupByTime.Day,
                query.ReportQuery.FirstDayOfWeek,
                query.HoursOfDay,
                query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);

            // Rows for the same day from different groups are added, so 600 and 1200 seconds give
            // 1800. Values stay in seconds and are keyed by the day's start time.
            return totals.Where(x => query.IsWithinDayOfWeek(x.Day))
                .GroupBy(x => x.Day)
                .ToDictionary(g => g.Key.StartDateTime(), g => g.Sum(x => x.TotalSeconds));
        }
    }
}
