using System;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class ActivityReportTimeTableRule
    {
        public ActivityReportTimeGrouping TimeGrouping { get; }

        public bool ContainsDayOfWeekColumn => TimeGrouping == ActivityReportTimeGrouping.Year;

        public ActivityReportTimeTableRule(ActivityReportTimeGrouping timeGrouping)
        {
            TimeGrouping = timeGrouping;
        }

        /// <summary>
        /// Where an hour's seconds go in this table. In the year table the day of week runs from 1
        /// (Monday) to 7 (Sunday).
        /// </summary>
        public ActivityReportTimePart GetTimePart(DateTime hour)
        {
            if (!ContainsDayOfWeekColumn)
                return new ActivityReportTimePart(hour, null);

            var dayOfWeek = (int)hour.DayOfWeek;
            return new ActivityReportTimePart(new DateTime(hour.Year, 1, 1, hour.Hour, 0, 0), dayOfWeek == 0 ? 7 : dayOfWeek);
        }
    }
}
