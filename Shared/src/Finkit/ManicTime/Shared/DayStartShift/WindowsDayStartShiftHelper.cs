using System;

namespace Finkit.ManicTime.Shared.DayStartShift
{
    public static class WindowsDayStartShiftHelper
    {
        /// <summary>
        /// The start of a day given as a day number (days since 1 January of year 1, as in Date),
        /// with the day start shift added.
        /// </summary>
        public static DateTime AsStartDateTime(int day, TimeSpan dayStartShift)
        {
            return new DateTime(day * TimeSpan.TicksPerDay).Add(dayStartShift);
        }
    }
}
