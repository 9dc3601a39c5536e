using System;
using System.Linq;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Reporting.ReportQueries
{
    public static class HourOfDayQueryExtensions
    {
        public static void AssertHourOfDay(this IHourOfDayQuery query)
        {
            // Null means all hours. Otherwise every hour must be from 0 to 23.
            if (query.HoursOfDay != null && query.HoursOfDay.Any(h => h < 0 || h > 23))
                throw new ArgumentException("Hours of day must be from 0 to 23.", nameof(query.HoursOfDay));
        }

        /// <summary>
        /// A null HoursOfDay admits every hour; otherwise the hour of day must be listed.
        /// </summary>
        public static bool IsWithinHourOfDay(this IHourOfDayQuery query, Hour hour) =>
            query.HoursOfDay == null || query.HoursOfDay.Contains(hour.HourOfDay);
    }
}
