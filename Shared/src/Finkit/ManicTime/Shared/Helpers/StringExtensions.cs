using System;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoringCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "ActivityReport" becomes "activityReport".
        /// </summary>
        public static string ToCamelCase(this string value)
        {
            return string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// The parts before and after the first separator; without one, the whole value and "".
        /// </summary>
        public static Tuple<string, string> SplitFirst(this string value, string separator)
        {
            var index = value.IndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? Tuple.Create(value, "") : Tuple.Create(value.Substring(0, index), value.Substring(index + separator.Length));
        }

        /// <summary>
        /// The parts before and after the last separator; without one, the whole value and "".
        /// </summary>
        public static Tuple<string, string> SplitLast(this string value, string separator)
        {
            var index = value.LastIndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? Tuple.Create(value, "") : Tuple.Create(value.Substring(0, index), value.Substring(index + separator.Length));
        }

        /// <summary>
        /// The first length characters, or the whole value when it is shorter.
        /// </summary>
        public static string Left(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// The value without the given ending; a value without it is returned unchanged.
        /// </summary>
        public static string RemoveEnd(this string value, string end)
        {
            return value.EndsWith(end, StringComparison.Ordinal) ? value.Substring(0, value.Length - end.Length) : value;
        }

        /// <summary>
        /// The upper-cased first 400 characters, as stored for key searches.
        /// </summary>
        public static string ToUpperKey(this string value)
        {
            return value.Left(400).ToUpperInvariant();
        }
    }
}
