using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Intervals;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    /// <summary>
    /// Active computer usage and tag time of some timelines, and its seconds per hour.
    /// </summary>
    internal static class ActiveTimeIntervals
    {
        public static Interval<DateTime>[] GetComputerUsage(IEnumerable<CommonReportTimeline> timelines, Dictionary<string, ActiveTimeActivity[]> activities, DateTime fromTime, DateTime toTime)
        {
            // Only activities whose IsActive is true count; false and null are both left out.
            return Get(timelines, activities, fromTime, toTime, ChangeLogSchemas.ComputerUsage.Type.Name, a => a.IsActive == true);
        }

        public static Interval<DateTime>[] GetTags(IEnumerable<CommonReportTimeline> timelines, Dictionary<string, ActiveTimeActivity[]> activities, DateTime fromTime, DateTime toTime,
            Func<ActiveTimeActivity, bool> isIncluded)
        {
            return Get(timelines, activities, fromTime, toTime, ChangeLogSchemas.Tag.Type.Name, isIncluded);
        }

        /// <summary>
        /// The seconds of the intervals in each hour, as offsets from the hour's start.
        /// </summary>
        public static IEnumerable<(Hour Hour, Interval<int> Seconds)> SplitByHour(IEnumerable<Interval<DateTime>> intervals)
        {
            // Example: 10:30 to 12:15 gives (10:00, 1800 to 3600), (11:00, 0 to 3600) and (12:00,
            // 0 to 900).
            return from interval in intervals
                   from hour in interval.Start.StartHour().Through(interval.End.EndHour())
                   select (hour, Interval.Create(
                       (int)((interval.Start > hour.StartDateTime ? interval.Start : hour.StartDateTime) - hour.StartDateTime).TotalSeconds,
                       (int)((interval.End < hour.EndDateTime ? interval.End : hour.EndDateTime) - hour.StartDateTime).TotalSeconds));
        }

        private static Interval<DateTime>[] Get(IEnumerable<CommonReportTimeline> timelines, Dictionary<string, ActiveTimeActivity[]> activities, DateTime fromTime, DateTime toTime,
            string schemaName, Func<ActiveTimeActivity, bool> isIncluded)
        {
            // A timeline with no entry in the activities contributes nothing. Each activity is
            // clipped to fromTime and toTime, so parts outside the report range are not counted.
            return timelines.Where(t => t.SchemaName == schemaName)
                .SelectMany(t => activities.GetValueOrDefault(t.TimelinePublishKey) ?? new ActiveTimeActivity[0])
                .Where(isIncluded)
                .Select(a => Interval.Create(a.StartTime < fromTime ? fromTime : a.StartTime, a.EndTime > toTime ? toTime : a.EndTime))
                .ToArray();
        }
    }
}
