using System;

namespace Shared.Storage.Reporting.ReportQueries.Usage
{
    /// <summary>
    /// The day and hour filters of a usage details read.
    /// </summary>
    public class UsageSingleGetDetailsQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }

        public UsageSingleGetDetailsQuery(DayOfWeek[] daysOfWeek, int[] hoursOfDay)
        {
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;

            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }
    }
}
