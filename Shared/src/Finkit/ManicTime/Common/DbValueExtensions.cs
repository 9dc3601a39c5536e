using System;
using System.Globalization;

namespace Finkit.ManicTime.Common
{
    /// <summary>
    /// Reads values from database rows, where a NULL may come as null or as DBNull.
    /// </summary>
    public static class DbValueExtensions
    {
        /// <summary>
        /// The value, or null for DBNull.
        /// </summary>
        public static object ValueOrDefault(this object value)
        {
            return value is DBNull ? null : value;
        }

        /// <summary>
        /// The value as T, or null for null or DBNull.
        /// </summary>
        public static T? ValueOrNull<T>(this object value) where T : struct
        {
            if (value == null || value is DBNull)
                return null;
            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
