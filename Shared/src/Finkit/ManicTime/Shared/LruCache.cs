using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A thread-safe cache that drops the least recently used entries once the total weight
    /// (one per entry unless a weight function is given) passes the capacity. Entries older than
    /// the maximum age, when one is given, are treated as missing.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly object _sync = new object();
        /// <summary>
        /// The map finds a node in O(1); the list runs from most recently used at the front to
        /// least recently used at the back.
        /// </summary>
        private readonly Dictionary<TKey, LinkedListNode<Entry>> _entries = new Dictionary<TKey, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> _order = new LinkedList<Entry>();
        private readonly TimeSpan? _maxAge;
        private readonly int _capacity;
        private readonly Func<TValue, int> _getWeight;
        /// <summary>
        /// Sum of the weights of the entries present, expired ones included until they are removed.
        /// </summary>
        private int _weight;

        public LruCache(int capacity) : this(null, null, capacity, null)
        {
        }

        public LruCache(int capacity, TimeSpan maxAge) : this(maxAge, null, capacity, null)
        {
        }

        public LruCache(TimeSpan? maxAge, IEqualityComparer<TKey> comparer, int capacity, Func<TValue, int> getWeight)
        {
            _maxAge = maxAge;
            _capacity = capacity;
            // With a weight of 1 per entry, capacity is a count of entries.
            _getWeight = getWeight ?? (_ => 1);
            // Replaces the field's initial dictionary; nothing has been added yet, so nothing is
            // lost.
            if (comparer != null)
                _entries = new Dictionary<TKey, LinkedListNode<Entry>>(comparer);
        }

        public void Add(TKey key, TValue value)
        {
            lock (_sync)
            {
                // Removing first keeps _weight right when an existing key is replaced.
                RemoveCore(key);
                var entry = new Entry(key, value, _getWeight(value), DateTime.UtcNow);
                _entries[key] = _order.AddFirst(entry);
                _weight += entry.Weight;
                // Capacity 3 with unit weights: a fourth Add drops the last entry. A value heavier
                // than the capacity evicts everything, itself included.
                while (_weight > _capacity && _order.Count > 0)
                    RemoveCore(_order.Last.Value.Key);
            }
        }

        /// <summary>
        /// Each item takes the lock separately, so other callers can interleave.
        /// </summary>
        public void AddRange(IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
                Add(item.Key, item.Value);
        }

        public TValue this[TKey key]
        {
            // A missing or expired key gives default(TValue) rather than throwing.
            get { return GetValueOrDefault(key); }
            set { Add(key, value); }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_sync)
            {
                if (_entries.TryGetValue(key, out var node))
                {
                    // Age counts from Add, not from the last read; reading doesn't extend an
                    // entry's life.
                    if (_maxAge == null || DateTime.UtcNow - node.Value.Created <= _maxAge.Value)
                    {
                        // Moving the node to the front marks it as most recently used.
                        _order.Remove(node);
                        _order.AddFirst(node);
                        value = node.Value.Value;
                        return true;
                    }
                    // An expired entry is removed when it is read.
                    RemoveCore(key);
                }
                value = default(TValue);
                return false;
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            TryGetValue(key, out var value);
            return value;
        }

        /// <summary>
        /// A copy of the entries, most recently used first; it doesn't count as a use.
        /// </summary>
        public KeyValuePair<TKey, TValue>[] GetAll()
        {
            // Expired entries are skipped here but not removed, so they still count toward the
            // weight.
            lock (_sync)
                return _order.Where(e => _maxAge == null || DateTime.UtcNow - e.Created <= _maxAge.Value)
                    .Select(e => new KeyValuePair<TKey, TValue>(e.Key, e.Value)).ToArray();
        }

        public void Remove(TKey key)
        {
            lock (_sync)
                RemoveCore(key);
        }

        public void Remove(Func<TKey, TValue, bool> predicate)
        {
            lock (_sync)
            {
                // ToList first, so the list isn't modified while it is enumerated; the predicate
                // runs inside the lock.
                foreach (var entry in _order.Where(e => predicate(e.Key, e.Value)).ToList())
                    RemoveCore(entry.Key);
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _entries.Clear();
                _order.Clear();
                _weight = 0;
            }
        }

        /// <summary>
        /// Caller must hold _sync. A missing key is ignored.
        /// </summary>
        private void RemoveCore(TKey key)
        {
            if (_entries.TryGetValue(key, out var node))
            {
                _entries.Remove(key);
                _order.Remove(node);
                _weight -= node.Value.Weight;
            }
        }

        private sealed class Entry
        {
            public Entry(TKey key, TValue value, int weight, DateTime created)
            {
                Key = key;
                Value = value;
                Weight = weight;
                Created = created;
            }

            public TKey Key { get; }
            public TValue Value { get; }
            /// <summary>
            /// Kept with the entry, so removal subtracts exactly what was added.
            /// </summary>
            public int Weight { get; }
            public DateTime Created { get; }
        }
    }
}
