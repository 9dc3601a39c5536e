using System;

namespace Finkit.ManicTime.Shared
{
    public static class HourExtensions
    {
        /// <summary>
        /// The hour the time falls in.
        /// </summary>
        public static Hour StartHour(this DateTime dateTime) => new Hour(dateTime);

        /// <summary>
        /// The last hour a span ending at this time reaches: an end on the hour, such as 10:00,
        /// gives the hour before it.
        /// </summary>
        public static Hour EndHour(this DateTime dateTime) => new Hour(dateTime.AddTicks(-1));
    }
}
