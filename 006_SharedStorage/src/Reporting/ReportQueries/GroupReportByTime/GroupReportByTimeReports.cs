/*
 * Builds a report of hours per group and per period. GetAsync hashes the query's group keys and
 * resolves them to database ids, then fetches activity seconds for the query's timelines grouped
 * by group and day or period. It filters and re-buckets those rows in memory, loads each group's
 * key and name, and fills every period in the range with its hours. Tag groups go through the
 * group-list lookups, and every other group type goes through the plain group lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.GroupReportByTime
{
    public class GroupReportByTimeReports
    {
        private readonly IActivityReportDatabase _groupReportDatabase;
        private readonly CommonReportingQueries _commonReportingQueries;
        /// <summary>
        /// Not readonly: it is rebuilt at the start of each GetAsync call from the query's first
        /// day of week and used there to map days to period starts.
        /// </summary>
        private ReportingDateHelper _reportingDateHelper;

        public GroupReportByTimeReports(
            IActivityReportDatabase groupReportDatabase,
            CommonReportingQueries commonReportingQueries)
        {
            _groupReportDatabase = groupReportDatabase;
            _commonReportingQueries = commonReportingQueries;
        }
        
        public async System.Threading.Tasks.Task<GroupByTimeReportResult[]> GetAsync(
            GetGroupReportByTimeQuery query, System.Threading.CancellationToken cancellationToken)
        {
            _reportingDateHelper = new ReportingDateHelper(query.ReportQuery.FirstDayOfWeek);

            // GroupType is required, because the key byte, the total query and the lookups below
            // all use its value.
            if (query.ReportQuery.GroupType == null)
            {
                throw new ArgumentException(nameof(ReportGroupType), query.ReportQuery.GroupType?.ToString() ?? "");
            }

            // Each key is hashed and paired with the group type, cast to a byte; the sequence is
            // lazy.
            var keys = query.GroupKeys.Select(k => new ActivityReportCommonKey((byte)query.ReportQuery.GroupType.Value, 
                ReportHelper.CreateKeyHash(k)));

            var commonGroupIds = query.ReportQuery.GroupType == ReportGroupType.Tag
                ? (await _groupReportDatabase.GetCommonGroupListIdsAsync(keys, cancellationToken).ConfigureAwait(false))
                .Values.ToArray()
                : (await _groupReportDatabase.GetCommonGroupIdsAsync(keys, cancellationToken).ConfigureAwait(false))
                .Values.ToArray();

            var timelinePublishKeys = query.ReportQuery.GetTimelinePublishKeys();

            Dictionary<Tuple<int, Date>, int> totalSecondsByGroupDay;
            // With no timeline publish keys there is nothing to total, so the else branch empties
            // both the ids and the totals before the group lookup.
            if (timelinePublishKeys.Any())
            {
                // The flag passed here is false only when IsAllDaysOfWeek holds and grouping is by
                // year.
                var tableHourQueryByTables = _commonReportingQueries.
                    GetHourQueryByTable(query.FromDate, query.ToDate, 
                        !query.IsAllDaysOfWeek() || query.GroupBy != GroupByTime.Year, query.ReportQuery.ShiftDayStart);

                // With a weekday filter the database returns per-day rows, so that excluded
                // weekdays can be dropped below before re-bucketing; otherwise the database groups
                // by the requested unit directly.
                var totalQueryGroupBy = query.IsAllDaysOfWeek() ? query.GroupBy : GroupByTime.Day;
                var totals = await _groupReportDatabase.GetTotalSecondsByGroupDayAsync(
                        timelinePublishKeys,
                        commonGroupIds,
                        query.ReportQuery.GroupType.Value,
                        tableHourQueryByTables,
                        totalQueryGroupBy,
                        query.ReportQuery.FirstDayOfWeek,
                        query.HoursOfDay,
                        query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);

                // Rows outside the chosen weekdays are removed, and each remaining row goes to the
                // period start that GetStartDate gives for its day. For example, two rows of group
                // 7 that map to the same period, with 1800 and 3600 seconds, become the single
                // entry (7, start) = 5400.
                totalSecondsByGroupDay = totals.Where(x => query.IsWithinDayOfWeek(x.Day)).GroupBy(
                        x => new Tuple<int, Date>(x.CommonId, _reportingDateHelper.GetStartDate(x.Day, query.GroupBy)))
                    .ToDictionary(g => Tuple.Create(g.Key.Item1, g.Key.Item2), g => g.Sum(x => x.TotalSeconds));
            }
            else
            {
                commonGroupIds = new int[0];
                totalSecondsByGroupDay = new Dictionary<Tuple<int, Date>, int>();
            }

            // Both branches project to the same anonymous shape, so the conditional has one type.
            var groups = query.ReportQuery.GroupType == ReportGroupType.Tag
                ? (await _groupReportDatabase.GetCommonGroupListsAsync(commonGroupIds, cancellationToken).ConfigureAwait(false))
                .Select(g => new 
                {
                    Key = g.Key,
                    Name = g.Name,
                    CommonId = g.CommonId
                })
                : (await _groupReportDatabase.GetCommonGroupsAsync(commonGroupIds, cancellationToken).ConfigureAwait(false))
                .Select(g => new 
                {
                    Key = g.Key,
                    Name = g.Name,
                    CommonId = g.CommonId
                });

            // A missing date falls back to the earliest or latest bucket over all groups, so every
            // group gets the same list of periods. A period without data gets 0, and 5400 seconds
            // become 1.5 hours. When there are no totals at all, each group gets an empty list.
            return groups.Select(g => 
                new GroupByTimeReportResult
                {
                    Key = g.Key,
                    Name = g.Name,
                    ByTimeDetails = !totalSecondsByGroupDay.Any() ? new ByTimeDetailResult[] {} :
                        _commonReportingQueries.GetStartDates(query.FromDate ?? 
                                totalSecondsByGroupDay.Min(x => x.Key.Item2), 
                                query.ToDate ?? 
                                totalSecondsByGroupDay.Max(x => x.Key.Item2),
                                query.GroupBy, query.ReportQuery.FirstDayOfWeek)
                            .Select(d => new ByTimeDetailResult
                            {
                                Date = d.StartDateTime(),
                                TotalHours = totalSecondsByGroupDay.GetValueOrDefault(Tuple.Create(g.CommonId, d)) / 3600d
                            }).ToArray()
                }).ToArray();
        }
    }
}
