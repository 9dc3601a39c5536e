using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A whole clock hour, counted in hours from the start of the calendar; adding n gives the
    /// hour n hours later, and the number itself (the explicit int conversion) modulo 24 is the
    /// hour of day.
    /// </summary>
    public struct Hour : IEquatable<Hour>, IComparable<Hour>, IComparable
    {
        private readonly int _hours;

        public Hour(int year, int month, int day, int hour) : this(new DateTime(year, month, day, hour, 0, 0))
        {
        }

        internal Hour(DateTime dateTime)
        {
            _hours = (int)(dateTime.Ticks / TimeSpan.TicksPerHour);
        }

        private Hour(int hours, bool _)
        {
            _hours = hours;
        }

        public Date Date => new Date(StartDateTime);

        public int HourOfDay => _hours % 24;

        public DateTime StartDateTime => new DateTime(_hours * TimeSpan.TicksPerHour);

        public DateTime EndDateTime => StartDateTime.AddHours(1);

        /// <summary>
        /// Every hour from this one to the given one, both included.
        /// </summary>
        public IEnumerable<Hour> Through(Hour toHour)
        {
            for (var hour = this; hour <= toHour; hour += 1)
                yield return hour;
        }

        public static explicit operator int(Hour hour) => hour._hours;
        public static Hour operator +(Hour hour, int hours) => new Hour(hour._hours + hours, true);
        public static Hour operator -(Hour hour, int hours) => new Hour(hour._hours - hours, true);
        public static bool operator ==(Hour a, Hour b) => a._hours == b._hours;
        public static bool operator !=(Hour a, Hour b) => a._hours != b._hours;
        public static bool operator <(Hour a, Hour b) => a._hours < b._hours;
        public static bool operator >(Hour a, Hour b) => a._hours > b._hours;
        public static bool operator <=(Hour a, Hour b) => a._hours <= b._hours;
        public static bool operator >=(Hour a, Hour b) => a._hours >= b._hours;

        public bool Equals(Hour other) => _hours == other._hours;

        public override bool Equals(object obj) => obj is Hour other && Equals(other);

        public override int GetHashCode() => _hours;

        public int CompareTo(Hour other) => _hours.CompareTo(other._hours);

        public int CompareTo(object obj) => CompareTo((Hour)obj);

        public override string ToString() => StartDateTime.ToString("yyyy-MM-dd HH:00");
    }
}
