using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class SequenceExtensions
    {
        /// <summary>
        /// Pairs every item with the one before it: [a, b, c] gives select(a, b), select(b, c).
        /// </summary>
        public static IEnumerable<TResult> SelectWithPrevious<T, TResult>(this IEnumerable<T> items, Func<T, T, TResult> select)
        {
            var first = true;
            var previous = default(T);
            foreach (var item in items)
            {
                if (!first)
                    yield return select(previous, item);
                previous = item;
                first = false;
            }
        }

        public static IEnumerable<T> AppendItem<T>(this IEnumerable<T> items, T[] newItems)
        {
            return items.Concat(newItems);
        }

        /// <summary>
        /// Adds the pairs; a key already present throws.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
                dictionary.Add(item.Key, item.Value);
        }

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> create)
        {
            if (!dictionary.TryGetValue(key, out var value))
                dictionary.Add(key, value = create(key));
            return value;
        }

        /// <summary>
        /// A settings value as an array: a JSON array item by item, a single value as an array of
        /// one.
        /// </summary>
        public static T[] ToArray<T>(this object value)
        {
            var token = value as JToken ?? JToken.FromObject(value);
            return token is JArray array ? array.ToObject<T[]>() : new[] { token.ToObject<T>() };
        }
    }
}
