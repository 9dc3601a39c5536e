using System.Collections;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// An immutable dictionary built from key/value pairs.
    /// </summary>
    public class ReadOnlyDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>
        /// One shared empty instance per TKey and TValue.
        /// </summary>
        public static readonly ReadOnlyDictionary<TKey, TValue> Empty = new ReadOnlyDictionary<TKey, TValue>(new KeyValuePair<TKey, TValue>[0]);

        /// <summary>
        /// Never exposed, so the contents can't change after construction.
        /// </summary>
        private readonly Dictionary<TKey, TValue> _dictionary;

        public ReadOnlyDictionary(IEnumerable<KeyValuePair<TKey, TValue>> items) : this(items, null)
        {
        }

        public ReadOnlyDictionary(IEnumerable<KeyValuePair<TKey, TValue>> items, IEqualityComparer<TKey> comparer)
        {
            // A null comparer means the key type's default equality.
            _dictionary = new Dictionary<TKey, TValue>(comparer);
            foreach (var item in items)
                _dictionary.Add(item.Key, item.Value);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a missing key; GetValueOrDefault doesn't.
        /// </summary>
        public TValue this[TKey key] => _dictionary[key];

        public int Count => _dictionary.Count;

        public IEnumerable<TKey> Keys => _dictionary.Keys;

        public IEnumerable<TValue> Values => _dictionary.Values;

        public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);

        public bool TryGetValue(TKey key, out TValue value) => _dictionary.TryGetValue(key, out value);

        public TValue GetValueOrDefault(TKey key)
        {
            return _dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _dictionary.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
