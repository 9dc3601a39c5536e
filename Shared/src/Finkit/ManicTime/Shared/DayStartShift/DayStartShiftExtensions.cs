using System;

namespace Finkit.ManicTime.Shared.DayStartShift
{
    public static class DayStartShiftExtensions
    {
        /// <summary>
        /// The time moved back by the day start shift, so that its date is the day it belongs to:
        /// with a shift of 4 hours, 03:00 belongs to the day before.
        /// </summary>
        public static DateTime GetShiftedTime(this DateTime dateTime, TimeSpan dayStartShift)
        {
            return dateTime.Subtract(dayStartShift);
        }
    }
}
