using System;
using System.Linq;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Reporting.ReportQueries
{
    public static class DayOfWeekQueryExtensions
    {
        public static void AssertDaysOfWeek(this IDayOfWeekQuery query)
        {
            if (query.DaysOfWeek != null && query.DaysOfWeek.Any(d => !Enum.IsDefined(typeof(DayOfWeek), d)))
                throw new ArgumentException("Invalid day of week.", nameof(query.DaysOfWeek));
        }

        public static bool IsAllDaysOfWeek(this IDayOfWeekQuery query) => query.DaysOfWeek.IsAllDaysOfWeek();

        /// <summary>
        /// Null counts as every day.
        /// </summary>
        public static bool IsAllDaysOfWeek(this DayOfWeek[] daysOfWeek) => daysOfWeek == null || daysOfWeek.Distinct().Count() == 7;

        public static bool IsWithinDayOfWeek(this IDayOfWeekQuery query, Date date) =>
            query.DaysOfWeek == null || query.DaysOfWeek.Contains(date.DayOfWeek);

        /// <summary>
        /// The hour counts on the day it falls in once moved back by the day-start shift: with a
        /// shift of 4, Monday 02:00 counts as Sunday.
        /// </summary>
        public static bool IsWithinDayOfWeek(this IDayOfWeekQuery query, Hour hour, int shiftDayStart) =>
            query.IsWithinDayOfWeek((hour - shiftDayStart).Date);
    }
}
