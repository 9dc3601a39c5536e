using System;
using System.Globalization;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        /// <summary>
        /// An ISO 8601 time as JSON writes it; a time with an offset or a Z becomes UTC.
        /// </summary>
        public static DateTime ParseJsonDateTime(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public static DateTimeOffset ParseJsonDateTimeOffset(string value)
        {
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// A time in ISO 8601, with its offset or Z when its kind says one.
        /// </summary>
        public static string FormatIso8601(DateTime value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }

        public static string FormatIso8601(DateTimeOffset value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
