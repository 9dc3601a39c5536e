/*
 * Keeps a keyed cache of timestamped values and decides from each value's RandomSequence timestamp
 * whether incoming data replaces what is cached. Single changes arrive through Update(key, value);
 * a full list from storage arrives through UpdateList. UpdateList compares a snapshot taken before
 * the load, the loaded list and the current cache, so a change made while the load ran is not
 * undone. Each accepted change returns a CachedValueUpdated for the caller to publish. The class
 * does no locking of its own; the caches shown call it under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Caching 
{
    public class TimestampedValueCacheManager<TKey, TValue> where TValue : class
    {
        /// <summary>
        /// Called with null values as well as cached ones, so it must return null for a null value
        /// rather than throw.
        /// </summary>
        private readonly Func<TValue, RandomSequence> _getTimestamp;
        private readonly Func<TValue, TKey> _getKey;
        private readonly Dictionary<TKey, TValue> _valueByKey = new Dictionary<TKey, TValue>();
        /// <summary>
        /// Null until the first UpdateList finishes and restarted after each one, so the list
        /// counts as stale before the first full update.
        /// </summary>
        private Stopwatch _timeSinceLastFullUpdate;

        /// <summary>
        /// Replaced by a new array on every change, never edited in place, so a reader holding the
        /// old array keeps a consistent snapshot.
        /// </summary>
        public TValue[] Values { get; private set; }

        public TValue Get(TKey key) => _valueByKey.GetValueOrDefault(key);

        public TimestampedValueCacheManager(
            Func<TValue, RandomSequence> getTimestamp,
            Func<TValue, TKey> getKey)
        {
            _getTimestamp = getTimestamp;
            _getKey = getKey;
            Values = new TValue[0];
        }
        
        public bool IsListStale(TimeSpan maxAge) => _timeSinceLastFullUpdate == null || _timeSinceLastFullUpdate.Elapsed >= maxAge;

        /// <summary>
        /// An iterator: nothing is read or changed until the caller enumerates, and the list is
        /// marked fresh only after enumeration reaches the end.
        /// </summary>
        public IEnumerable<CachedValueUpdated<TKey, TValue>> UpdateList(TValue[] cachedValuesBefore, TValue[] values)
        {
            // ToDictionary throws on a duplicate key, so each input array may hold at most one
            // value per key.
            var beforeByKey = cachedValuesBefore.ToDictionary(t => _getKey(t));
            var valueByKey = values.ToDictionary(t => _getKey(t));
            var afterByKey = Values.ToDictionary(t => _getKey(t));

            // Example: a key cached with timestamp T before and now but absent from the load gives
            // Before=T, Timeline=null, After=T; the snapshot matches, so the key passes the filter
            // and Update removes it. A key added during the load gives Before=null, Timeline=null,
            // After=T, fails the filter and stays.
            var itemsToUpdate = beforeByKey.Keys.Union(valueByKey.Keys).Union(afterByKey.Keys)
                .Select(timelineKey => new
                {
                    TimelineKey = timelineKey,
                    Before = beforeByKey.GetValueOrDefault(timelineKey),
                    Timeline = valueByKey.GetValueOrDefault(timelineKey),
                    After = afterByKey.GetValueOrDefault(timelineKey),
                })
                .Where(x => IsLatestVersionKnown(x.Before, x.Timeline, x.After))
                .Select(x => Update(x.TimelineKey, x.Before, x.Timeline, x.After))
                .Where(updated => updated != null);

            foreach (var item in itemsToUpdate)
            {
                yield return item;
            }

            SetItemListUpdated();
        }

        public CachedValueUpdated<TKey, TValue> Update(TKey key, TValue cachedValueBefore, TValue value)
        {
            return Update(key, cachedValueBefore, value, Get(key));
        }

        public CachedValueUpdated<TKey, TValue> Update(TKey key, TValue value)
        {
            // Removal is reported only if the key was present; a null for an unknown key falls
            // through and returns null.
            if (value == null && _valueByKey.Remove(key))
            {
                Values = Values.Where(i => !Equals(_getKey(i), key)).ToArray();
                return new CachedValueUpdated<TKey, TValue>(key, null);
            }

            if (value != null)
            {
                var cached = Get(key);

                // A new key is added when its timestamp is not null; an existing key is replaced
                // only when the timestamp differs and its Sequence is not lower.
                if (ShouldUpdateCache(cached, value))
                {
                    _valueByKey[key] = value;
                    Values = cached == null
                        ? Values.AppendItem(value).ToArray()
                        : Values.Select(i => Equals(_getKey(i), key) ? value : i).ToArray();
                    return new CachedValueUpdated<TKey, TValue>(key, value);
                }
            }
            return null;
        }

        private void SetItemListUpdated()
        {
            _timeSinceLastFullUpdate = Stopwatch.StartNew();
        }

        private bool ShouldUpdateCache(TValue cachedValue, TValue value)
        {
            return !Equals(_getTimestamp(value), _getTimestamp(cachedValue)) &&
                   (value == null || cachedValue == null || _getTimestamp(value).Sequence >= _getTimestamp(cachedValue).Sequence);
        }

        private CachedValueUpdated<TKey, TValue> Update(TKey key, TValue cachedValueBefore, TValue value, TValue cachedValueAfter)
        {
            if (!IsLatestVersionKnown(cachedValueBefore, value, cachedValueAfter))
            {
                throw new LatestVersionNotKnownException($"Latest version not known for item '{key}'.");
            }

            // Here the new sequence must be strictly greater, unlike the >= in ShouldUpdateCache;
            // a null on either side goes straight to Update(key, value), which adds or removes.
            if (!Equals(_getTimestamp(value), _getTimestamp(cachedValueAfter)))
            {
                if (value == null || cachedValueAfter == null || _getTimestamp(value).Sequence > _getTimestamp(cachedValueAfter).Sequence)
                {
                    return Update(key, value);
                }
            }
            return null;
        }

        private bool IsLatestVersionKnown(TValue cachedValueBefore, TValue value, TValue cachedValueAfter)
        {
            // With both the loaded and the current value present, the timestamps decide which is
            // newer.
            if (!(value == null || cachedValueAfter == null))
            {
                return true;
            }

            // The entry did not change during the load, so the loaded state, present or absent, is
            // the latest known.
            if (Equals(_getTimestamp(cachedValueBefore), _getTimestamp(cachedValueAfter)))
            {
                return true;
            }

            // Otherwise the load is trusted only if it already agrees with the cache.
            return Equals(_getTimestamp(value), _getTimestamp(cachedValueAfter));
        }
    }
}
