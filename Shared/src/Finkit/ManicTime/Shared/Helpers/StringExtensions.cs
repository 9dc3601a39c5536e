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
    }
}
