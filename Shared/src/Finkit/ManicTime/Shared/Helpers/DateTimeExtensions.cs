using System;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class DateTimeExtensions
    {
        public static DateTimeOffset RemoveMilliseconds(this DateTimeOffset value)
        {
            // Drops everything below a whole second, not only milliseconds; 12:00:05.789 becomes
            // 12:00:05 and the offset is kept.
            return value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));
        }

        public static DateTime RemoveMilliseconds(this DateTime value)
        {
            return value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));
        }
    }
}
