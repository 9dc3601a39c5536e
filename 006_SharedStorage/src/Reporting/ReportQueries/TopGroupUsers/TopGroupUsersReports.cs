using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries.GroupTotal;
using Shared.Storage.Reporting.ReportQueries.TopGroups;

namespace Shared.Storage.Reporting.ReportQueries.TopGroupUsers
{
    /// <summary>
    /// The users with the most time in the query's common groups, most first.
    /// </summary>
    public class TopGroupUsersReports
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public TopGroupUsersReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
        {
            _commonReportingQueries = commonReportingQueries;
            _activityReportDatabase = activityReportDatabase;
        }

        public async Task<TopGroupResult[]> GetAsync(GetGroupTotalQuery query, int? maxResultCount, CancellationToken cancellationToken)
        {
            // The query must carry a group type; without one this throws before any database work.
            var groupType = query.ReportQuery.GroupType ?? throw new ArgumentException(nameof(ReportGroupType));
            // The hour query filters by day of week only when the query does not cover all seven
            // days.
            var hourQueryByTable = _commonReportingQueries.GetHourQueryByTable(query.FromDate, query.ToDate, !query.IsAllDaysOfWeek(), query.ReportQuery.ShiftDayStart);
            var secondsByTimeline = await _activityReportDatabase.GetTotalSecondsByTimelinePublishKeysAsync(query.ReportQuery.GetTimelinePublishKeys(), query.CommonGroupIds,
                groupType, hourQueryByTable, query.DaysOfWeek, query.HoursOfDay, query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);

            // A user's hours are the sum over all of that user's timelines, and a timeline with no
            // total counts as zero. For example, 5400 s plus 1800 s gives 2.0 hours. Users with
            // zero hours are dropped.
            var users = _commonReportingQueries.GetUsers(query.ReportQuery.Timelines)
                .Select(u => new TopGroupResult
                {
                    Key = u.UserId.ToString(),
                    Name = u.DisplayName,
                    TotalHours = query.ReportQuery.Timelines.Where(t => t.Owner.UserId == u.UserId).Sum(t => secondsByTimeline.GetValueOrDefault(t.TimelinePublishKey)) / 3600.0
                })
                .Where(u => u.TotalHours > 0)
                .OrderByDescending(u => u.TotalHours);
            // A null maxResultCount returns every user. The cut is taken after sorting, so it
            // keeps the largest totals.
            return (maxResultCount == null ? users : users.Take(maxResultCount.Value)).ToArray();
        }
    }
}
