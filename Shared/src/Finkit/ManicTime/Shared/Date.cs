/*
 * Stores a calendar day as a whole-day count from 1 January of year 1, the zero of DateTime ticks.
 * Every constructor reduces its input to that count, so any time of day is dropped. Year, Month
 * and DayOfWeek are worked out again from StartDateTime on each read. Adding, subtracting and
 * comparing work on the count alone, so they never build a DateTime. Equality and hashing also use
 * only the count.
 */
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A calendar day without a time, counted in whole days; adding n gives the day n days later.
    /// </summary>
    public struct Date : IEquatable<Date>, IComparable<Date>, IComparable
    {
        private readonly int _days;

        public Date(int year, int month, int day) : this(new DateTime(year, month, day))
        {
        }

        public Date(DateTime dateTime)
        {
            // Integer division truncates, and ticks are never negative, so 5 March 15:30 gives the
            // same count as 5 March 00:00; the DateTime's Kind is ignored.
            _days = (int)(dateTime.Ticks / TimeSpan.TicksPerDay);
        }

        /// <summary>
        /// Takes a raw day count without a range check; the bool is never read. A count below zero
        /// or past DateTime.MaxValue is kept, and StartDateTime then throws.
        /// </summary>
        private Date(int days, bool _)
        {
            _days = days;
        }

        public int Year => StartDateTime().Year;

        public int Month => StartDateTime().Month;

        public DayOfWeek DayOfWeek => StartDateTime().DayOfWeek;

        public DateTime StartDateTime() => new DateTime(_days * TimeSpan.TicksPerDay);

        public Hour StartHour() => new Hour(StartDateTime());

        /// <summary>
        /// The last hour of the day, 23:00.
        /// </summary>
        public Hour EndHour() => StartHour() + 23;

        /// <summary>
        /// DateTime.AddMonths clamps to the month's last day, so 31 January plus one month gives 28
        /// or 29 February.
        /// </summary>
        public Date AddMonths(int months) => new Date(StartDateTime().AddMonths(months));

        public Date AddYears(int years) => new Date(StartDateTime().AddYears(years));

        public Date MonthStartDate() => new Date(Year, Month, 1);

        public Date YearStartDate() => new Date(Year, 1, 1);

        /// <summary>
        /// The day on or before this one that falls on firstDayOfWeek.
        /// </summary>
        public Date WeekStartDate(DayOfWeek firstDayOfWeek) => this - (7 + (int)DayOfWeek - (int)firstDayOfWeek) % 7;

        /// <summary>
        /// Every day from this one to the given one, both included.
        /// </summary>
        public IEnumerable<Date> Through(Date toDate)
        {
            // The days are produced lazily, one per step; a toDate before this day gives an empty
            // sequence.
            for (var date = this; date <= toDate; date += 1)
                yield return date;
        }

        public static Date operator +(Date date, int days) => new Date(date._days + days, true);
        public static Date operator -(Date date, int days) => new Date(date._days - days, true);
        public static bool operator ==(Date a, Date b) => a._days == b._days;
        public static bool operator !=(Date a, Date b) => a._days != b._days;
        public static bool operator <(Date a, Date b) => a._days < b._days;
        public static bool operator >(Date a, Date b) => a._days > b._days;
        public static bool operator <=(Date a, Date b) => a._days <= b._days;
        public static bool operator >=(Date a, Date b) => a._days >= b._days;

        public bool Equals(Date other) => _days == other._days;

        public override bool Equals(object obj) => obj is Date other && Equals(other);

        /// <summary>
        /// Returns the count itself, so days that are equal always hash alike.
        /// </summary>
        public override int GetHashCode() => _days;

        public int CompareTo(Date other) => _days.CompareTo(other._days);

        /// <summary>
        /// Any object that is not a Date, null included, throws on the cast.
        /// </summary>
        public int CompareTo(object obj) => CompareTo((Date)obj);

        public override string ToString() => StartDateTime().ToString("yyyy-MM-dd");
    }
}
