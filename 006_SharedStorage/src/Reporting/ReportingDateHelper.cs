/*
 * Lists the start date of each day, week, month or year period that covers a date range, with
 * weeks starting on the day given at construction. Both ends are first moved back to the start of
 * their period. Dates then step forward one period at a time until they pass the adjusted end.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting
{
    public class ReportingDateHelper
    {
        private readonly DayOfWeek _firstDayOfWeek;

        public ReportingDateHelper(DayOfWeek firstDayOfWeek)
        {
            _firstDayOfWeek = firstDayOfWeek;
        }

        public IEnumerable<Date> GetStartDates(Hour fromHour, Hour toHour, GroupByTime groupByTime)
        {
            return GetStartDates(fromHour.Date, toHour.Date, groupByTime);
        }

        /// <summary>
        /// Example by Month: a range from the 15th of one month to the 2nd of the month two later
        /// is adjusted to the first of each, and yields the first of all three months.
        /// </summary>
        public IEnumerable<Date> GetStartDates(Date fromDate, Date toDate, GroupByTime groupByTime)
        {
            var startDate = GetStartDate(fromDate, groupByTime);
            var endDate = GetStartDate(toDate, groupByTime);
            // An unknown GroupByTime has already thrown ArgumentOutOfRangeException in
            // GetStartDate before this lookup.
            var incrementDate = IncrementByGroupByTime[groupByTime];

            return GetStartDates(startDate, endDate, incrementDate);
        }

        public Date GetStartDate(Date date, GroupByTime groupByTime)
        {
            switch (groupByTime)
            {
                case GroupByTime.Day: return date;
                case GroupByTime.Week: return date.WeekStartDate(_firstDayOfWeek);
                case GroupByTime.Month: return date.MonthStartDate();
                case GroupByTime.Year: return date.YearStartDate();
                default: throw new ArgumentOutOfRangeException(nameof(groupByTime));
            }
        }

        private IEnumerable<Date> GetStartDates(Date fromDate, Date toDate, Func<Date, Date> increment)
        {
            var date = fromDate;

            // A from date later than the to date yields nothing; the sequence is lazy, so nothing
            // runs until it is enumerated.
            while (date <= toDate)
            {
                yield return date;
                date = increment(date);
            }
        }

        /// <summary>
        /// These steps are applied to dates that are already period starts: adding a month or year
        /// to the first of a period lands on another first, and adding seven days to a week start
        /// lands on the next week start.
        /// </summary>
        private static readonly Dictionary<GroupByTime, Func<Date, Date>> IncrementByGroupByTime =
            new Dictionary<GroupByTime, Func<Date, Date>>
            {
                [GroupByTime.Day] = d => d + 1,
                [GroupByTime.Week] = d => d + 7,
                [GroupByTime.Month] = d => d.AddMonths(1),
                [GroupByTime.Year] = d => d.AddYears(1)
            };
    }
}
