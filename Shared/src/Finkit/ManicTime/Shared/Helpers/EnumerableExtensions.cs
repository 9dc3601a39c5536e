using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>
    /// Small LINQ-style helpers; everything here enumerates the source at most once per call.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action on every item straight away, unlike LINQ operators, which wait until
        /// their result is enumerated.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// The items in arrays of at most batchSize, in order.
        /// </summary>
        public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> items, int batchSize)
        {
            // Lazy: nothing is read until the result is enumerated. Five items with batchSize 2
            // give [a,b], [c,d], [e].
            var batch = new List<T>(batchSize);
            foreach (var item in items)
            {
                batch.Add(item);
                if (batch.Count == batchSize)
                {
                    // ToArray copies the items, so clearing the list afterwards leaves the yielded
                    // batch unchanged.
                    yield return batch.ToArray();
                    batch.Clear();
                }
            }
            // The last, shorter batch; an empty source yields no batches at all.
            if (batch.Count > 0)
                yield return batch.ToArray();
        }

        public static IEnumerable<T> AppendItem<T>(this IEnumerable<T> items, T item)
        {
            // Lazy: items is read only when the result is enumerated.
            return items.Concat(new[] { item });
        }

        /// <summary>
        /// True when both hold the same distinct items, in any order.
        /// </summary>
        public static bool IsEquivalentTo<T>(this IEnumerable<T> items, IEnumerable<T> others)
        {
            // Duplicates don't count, so [1,1,2] is equivalent to [2,1].
            return new HashSet<T>(items).SetEquals(others);
        }

        public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            foreach (var item in items)
                set.Add(item);
        }

        /// <summary>
        /// Throws on a duplicate key, because ReadOnlyDictionary adds each pair with Add.
        /// </summary>
        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            return new ReadOnlyDictionary<TKey, TValue>(items);
        }

        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<T, TKey, TValue>(this IEnumerable<T> items, Func<T, TKey> getKey, Func<T, TValue> getValue,
            IEqualityComparer<TKey> comparer = null)
        {
            // A null comparer means the key type's default equality.
            return new ReadOnlyDictionary<TKey, TValue>(items.Select(i => new KeyValuePair<TKey, TValue>(getKey(i), getValue(i))), comparer);
        }

        /// <summary>
        /// A missing key gives default(TValue), such as null or 0.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        /// <summary>
        /// More specific than the IDictionary overload, so this one is picked for a Dictionary
        /// variable.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        /// <summary>
        /// A single TryGetValue, so no separate contains-check can race with a concurrent removal.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }
    }
}
