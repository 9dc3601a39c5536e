using System;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Thin wrappers over the system clock; Now is local time, the others UTC.
    /// </summary>
    public static class Clock
    {
        public static DateTime DateTimeUtcNow()
        {
            return DateTime.UtcNow;
        }

        public static DateTimeOffset UtcNow()
        {
            return DateTimeOffset.UtcNow;
        }

        public static DateTime Now()
        {
            return DateTime.Now;
        }
    }
}
