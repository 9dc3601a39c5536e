using System;
using System.Globalization;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Reads database and JSON values (null or DBNull means no value) as plain types.
    /// </summary>
    public static class ConversionExtensions
    {
        public static bool IsNull(this object value)
        {
            return value == null || value is DBNull;
        }

        public static string AsString(this object value)
        {
            // Numbers are formatted with the invariant culture, e.g. 1.5 gives "1.5" and never
            // "1,5".
            return value.IsNull() ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int AsInt32(this object value)
        {
            // No null check here: Convert.ToInt32 gives 0 for null and throws InvalidCastException
            // for DBNull.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static int? AsNullableInt32(this object value)
        {
            return value.IsNull() ? (int?)null : value.AsInt32();
        }

        public static long AsInt64(this object value)
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static long? AsNullableInt64(this object value)
        {
            return value.IsNull() ? (long?)null : value.AsInt64();
        }

        public static byte AsByte(this object value)
        {
            return Convert.ToByte(value, CultureInfo.InvariantCulture);
        }

        public static bool AsBoolean(this object value)
        {
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public static bool? AsNullableBoolean(this object value)
        {
            return value.IsNull() ? (bool?)null : value.AsBoolean();
        }

        public static byte[] AsNullableByteArray(this object value)
        {
            // A cast, not a conversion; any value other than a byte array throws
            // InvalidCastException.
            return value.IsNull() ? null : (byte[])value;
        }

        public static DateTime AsDateTime(this object value)
        {
            // AssumeUniversal reads text without a zone as UTC, and AdjustToUniversal returns Kind
            // Utc; text with a +02:00 offset comes back two hours earlier.
            return value is string text
                ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as a UTC time; a time stored without a kind is taken to be UTC.
        /// </summary>
        public static DateTime AsUtcDateTime(this object value)
        {
            var dateTime = value.AsDateTime();
            // SpecifyKind relabels and does not shift: a Local 10:00 becomes 10:00 UTC.
            return dateTime.Kind == DateTimeKind.Utc ? dateTime : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        }
    }
}
