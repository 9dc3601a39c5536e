using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ReportQueries.ActiveTime;

namespace Shared.Storage.Reporting.ReportQueries.UntaggedTime
{
    /// <summary>
    /// Seconds per day in which a user's computer was in active use but no tag covered the time.
    /// </summary>
    public class UntaggedTimeReports
    {
        private readonly IActivityReportDatabase _activityReportDatabase;

        public UntaggedTimeReports(IActivityReportDatabase activityReportDatabase)
        {
            _activityReportDatabase = activityReportDatabase;
        }

        /// <summary>
        /// Keyed by each day's start; days without untagged time are left out.
        /// </summary>
        public async Task<Dictionary<DateTime, int>> GetByDayAsync(GetActiveTimeQuery query, CancellationToken cancellationToken)
        {
            var shift = query.ReportQuery.ShiftDayStart;
            // The read range moves by the day-start shift, so each report day runs from the
            // shifted hour to the same hour on the next day.
            var fromTime = (query.FromDate.StartHour() + shift).StartDateTime;
            var toTime = (query.ToDate.EndHour() + shift).EndDateTime;
            var activities = await _activityReportDatabase.GetActiveTimeActivitiesAsync(query.ReportQuery.GetTimelinePublishKeys(), fromTime, toTime, cancellationToken).ConfigureAwait(false);

            // Each user's active computer time, minus the time covered by any of that user's tags,
            // is cut into hourly pieces.
            return query.ReportQuery.Timelines.GroupBy(t => t.Owner.UserId)
                .SelectMany(user => ActiveTimeIntervals.SplitByHour(ActiveTimeCalc.Calculate(
                    ActiveTimeIntervals.GetComputerUsage(user, activities, fromTime, toTime),
                    null,
                    ActiveTimeIntervals.GetTags(user, activities, fromTime, toTime, a => true))))
                .Where(x => query.IsWithinHourOfDay(x.Hour) && query.IsWithinDayOfWeek(x.Hour, shift))
                .GroupBy(x => (x.Hour - shift).Date, x => x.Seconds.End - x.Seconds.Start)
                .Where(g => g.Sum() > 0)
                .ToDictionary(g => g.Key.StartDateTime(), g => g.Sum());
        }
    }
}
