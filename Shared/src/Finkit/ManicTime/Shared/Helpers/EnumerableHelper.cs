using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class EnumerableHelper
    {
        /// <summary>
        /// A later pair with the same key replaces an earlier one.
        /// </summary>
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            var dictionary = new Dictionary<TKey, TValue>();
            foreach (var item in items)
                dictionary[item.Key] = item.Value;
            return dictionary;
        }
    }
}
