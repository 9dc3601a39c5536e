using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Intervals;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    /// <summary>
    /// Per user, team or device and day: when its users were active, on average, and for how
    /// long. Active time is active computer usage, with the query's tag combinations counted as
    /// active (or, inverse, the others) and the remaining tags as not.
    /// </summary>
    public class ActiveTimeReports
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public ActiveTimeReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
        {
            _commonReportingQueries = commonReportingQueries;
            _activityReportDatabase = activityReportDatabase;
        }

        public async Task<GetActiveTimeResult> GetAsync(GetActiveTimeQuery query, CancellationToken cancellationToken)
        {
            var shift = query.ReportQuery.ShiftDayStart;
            // The range moves by ShiftDayStart. With a 6-hour shift, FromDate starts at 06:00 and
            // ToDate ends at 06:00 the following day.
            var fromTime = (query.FromDate.StartHour() + shift).StartDateTime;
            var toTime = (query.ToDate.EndHour() + shift).EndDateTime;
            var activities = await _activityReportDatabase.GetActiveTimeActivitiesAsync(query.ReportQuery.GetTimelinePublishKeys(), fromTime, toTime, cancellationToken).ConfigureAwait(false);
            var tags = query.ActiveTagCombinations;

            // Matching ignores case. With InverseActiveTagCombinations set the result flips, so
            // every tag not listed counts as active.
            bool IsActiveTag(ActiveTimeActivity a) => tags.Contains(a.Name, StringComparer.OrdinalIgnoreCase) != query.InverseActiveTagCombinations;

            var groups = (await GroupByUnitTimelines.GetAsync(query.GroupBy, query.ReportQuery, _commonReportingQueries, cancellationToken).ConfigureAwait(false))
                .Select(g =>
                {
                    // All of a user's timelines are calculated together, so a user with several
                    // timelines still gives one day per date.
                    var days = g.Timelines.GroupBy(t => t.Owner.UserId)
                        .SelectMany(user =>
                        {
                            // Without tag combinations both tag lists are null, and only computer
                            // usage decides what is active.
                            var active = ActiveTimeCalc.Calculate(
                                ActiveTimeIntervals.GetComputerUsage(user, activities, fromTime, toTime),
                                tags == null ? null : ActiveTimeIntervals.GetTags(user, activities, fromTime, toTime, IsActiveTag),
                                tags == null ? null : ActiveTimeIntervals.GetTags(user, activities, fromTime, toTime, a => !IsActiveTag(a)));
                            // Hours are filtered before they are grouped into days. Each hour maps
                            // back to its day by subtracting the shift: with a 6-hour shift, 03:00
                            // on the 2nd belongs to the 1st.
                            return ActiveTimeIntervals.SplitByHour(active)
                                .Where(x => query.IsWithinHourOfDay(x.Hour))
                                .GroupBy(x => x.Hour, x => x.Seconds)
                                .Select(h => new ActiveTime(user.Key, h.Key, h))
                                .GroupBy(at => (at.Hour - shift).Date)
                                .Select(d => DayActivity.CreateValidOrDefault(d, shift, user.Key));
                        })
                        .Where(d => d != null && query.IsWithinDayOfWeek(d.Date))
                        .GroupBy(d => d.Date)
                        .OrderBy(d => d.Key)
                        .Select(d => CreateDay(d.Key, d.ToArray()))
                        .ToArray();
                    // Group averages are taken over days, so each day weighs the same whatever its
                    // user count. They are null when no day remains.
                    return new GetActiveTimeGroup(g.Id, g.Name,
                        days.Any() ? TimeSpan.FromTicks((long)days.Average(d => d.ActiveAverageStartTime.Ticks)) : (TimeSpan?)null,
                        days.Any() ? TimeSpan.FromTicks((long)days.Average(d => d.ActiveAverageEndTime.Ticks)) : (TimeSpan?)null,
                        days);
                });
            return new GetActiveTimeResult(query.FromDate, query.ToDate, groups);
        }

        /// <summary>
        /// Start and end times are averaged over users. Active time, away time and away counts are
        /// summed, and all users' active intervals are joined.
        /// </summary>
        private static GetActiveTimeDay CreateDay(Date day, DayActivity[] users)
        {
            return new GetActiveTimeDay(day,
                TimeSpan.FromSeconds(users.Average(u => u.StartTime)),
                TimeSpan.FromSeconds(users.Average(u => u.EndTime)),
                TimeSpan.FromSeconds(users.Sum(u => u.TotalActiveTime)),
                TimeSpan.FromSeconds(users.Sum(u => u.TotalAwayTime)),
                users.Sum(u => u.AwayCount),
                users.SelectMany(u => u.ActiveIntervals).JoinIntervals().Select(i => Interval.Create(TimeSpan.FromSeconds(i.Start), TimeSpan.FromSeconds(i.End))).ToArray(),
                users.Select(u => u.UserId).Distinct().ToArray());
        }
    }
}
