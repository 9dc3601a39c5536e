using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class EnumerableHelper
    {
        /// <summary>
        /// The same as the Each extension, for callers not using extension syntax.
        /// </summary>
        public static void Each<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// A later pair with the same key replaces an earlier one.
        /// </summary>
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            // Unlike Enumerable.ToDictionary, a duplicate key doesn't throw; a null key still
            // throws.
            var dictionary = new Dictionary<TKey, TValue>();
            foreach (var item in items)
                dictionary[item.Key] = item.Value;
            return dictionary;
        }
    }
}
