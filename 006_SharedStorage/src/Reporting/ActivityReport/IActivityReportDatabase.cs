using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Intervals;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.Generator;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The activity report of every timeline: its reports, entity and activity rows, and the
    /// group times the report queries read. Timelines are named by publish key; unknown ones are
    /// left out of results.
    /// </summary>
    public interface IActivityReportDatabase
    {
        /// <summary>
        /// Timeline and entity rows that the generator compares against and builds its entity cache
        /// from.
        /// </summary>
        IEntityReportDatabase EntityReportDatabase { get; }

        Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);
        Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);
        /// <summary>
        /// Takes the report fields and one batch's activity rows, hour rows and time deltas, and
        /// returns the report as saved.
        /// </summary>
        Task<Report> UpdateReportAsync(ReportUpdate update, ActivityReportUpdate activityUpdate, CancellationToken cancellationToken);
        Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken);
        Task CollectGarbageAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Results are keyed by timeline publish key. A key with no report is left out, not mapped
        /// to an empty array.
        /// </summary>
        Task<Dictionary<string, ActivityReportActivity[]>> GetActivitiesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken);
        Task<ActivityReportActivity[]> GetActivitiesAsync(string timelinePublishKey, int[] activityIds, CancellationToken cancellationToken);
        Task<ActivityReportActivity> GetActivityAsync(string timelinePublishKey, int activityId, CancellationToken cancellationToken);
        Task<ActivityReportActivity[]> GetActivitiesByGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
        Task<ActivityReportActivity[]> GetActivitiesByGroupListIdsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken);
        Task<ActivityReportActivity[]> GetLastCreatedActivitiesAsync(string timelinePublishKey, int count, CancellationToken cancellationToken);
        Task<Dictionary<string, ActiveTimeActivity[]>> GetActiveTimeActivitiesAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken);
        /// <summary>
        /// Activities are handed to onBatchReady in batches of batchSize, together with the token.
        /// orderAscending picks the direction.
        /// </summary>
        Task EnumerateActivitiesAsync(string timelinePublishKey, DateTime? fromTime, DateTime? toTime, int batchSize,
            Func<IReadOnlyList<ActivityReportActivity>, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken);
        Task EnumerateActivitiesWithTimelinePublishKeyAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, int batchSize,
            Func<IReadOnlyList<ActivityReportActivityWithTimelinePublishKey>, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken);
        Task<int[]> GetUsedGroupListIdsAsync(string timelinePublishKey, CancellationToken cancellationToken);
        Task<Dictionary<string, RecentGroupListDbView[]>> GetLatestGroupListsAsync(string[] timelinePublishKeys, CancellationToken cancellationToken);
        Task<Interval<DateTime>> GetFirstLastActiveTimeAsync(string[] timelinePublishKeys, CancellationToken cancellationToken);
        Task<Dictionary<string, Interval<DateTime>>> GetFirstLastActiveTimesAsync(string[] timelinePublishKeys, int[] tagCommonIds, bool inverse, CancellationToken cancellationToken);

        /// <summary>
        /// Maps each key to its common id. These ids are what the group time tables store in their
        /// CommonId column.
        /// </summary>
        Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken);
        Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupListIdsAsync(IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken);
        Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(int[] commonIds, CancellationToken cancellationToken);
        Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(int[] commonIds, CancellationToken cancellationToken);
        Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string startTags, CancellationToken cancellationToken);

        /// <summary>
        /// shiftDayStart goes with daysOfWeek, as in the activity reader's day-of-week check.
        /// </summary>
        Task<QueryTimeRow[]> GetQueryTimesAsync(string[] timelinePublishKeys, int[] commonIds, Date fromDate, Date toDate, int[] hoursOfDay, DayOfWeek[] daysOfWeek,
            int shiftDayStart, QueryTimeColumn returnColumn, CancellationToken cancellationToken);
        Task<double> GetGroupTotalHoursAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);
        Task<Dictionary<int, double>> GetTopGroupsTotalHoursByKeyAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType, int? maxResultCount,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);
        Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeysAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);
        Task<(int CommonId, Date Day, int TotalSeconds)[]> GetTotalSecondsByGroupDayAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the other totals, this takes no day, hour or shift filters.
        /// </summary>
        Task<(string TimelinePublishKey, Hour Hour, int TotalSeconds)[]> GetTotalSecondsByTimelineHourAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, CancellationToken cancellationToken);
    }
}
