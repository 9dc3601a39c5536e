using System.Linq;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// True when both hold the same items in the same order, or both are null.
        /// </summary>
        public static bool IsEqualTo<T>(this T[] items, T[] others)
        {
            if (items == null || others == null)
                return items == others;
            return items.SequenceEqual(others);
        }
    }
}
