/*
 * Keeps an in-memory set of tag combination lists keyed by list id, fed from two sources. One is a
 * full reload from the database when the cached set is older than a caller-given age. The other is
 * each save event pushed through the observable passed to the constructor. Both paths change the
 * timestamped cache manager under one lock, and every change the manager reports is forwarded to
 * the update observer on a thread-pool task. Dispose only ends the save-event subscription; the
 * cached values stay readable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;
using Shared.Storage.Caching;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListCache : IDisposable
    {
        private readonly ITagCombinationListDatabase _tagCombinationListDatabase;

        private readonly IObserver<CachedValueUpdated<int, TagCombinationList>> _tagCombinationListCacheUpdatedObserver;

        private readonly TimestampedValueCacheManager<int, TagCombinationList> _cacheManager;

        public TagCombinationList[] TagCombinationLists
        {
            get => _cacheManager.Values;
        }

        private readonly IDisposable _tagCombinationListSavedSubscription;

        private readonly object _syncRoot = new object();

        public TagCombinationListCache(ITagCombinationListDatabase tagCombinationListDatabase,
            IObservable<TagCombinationListSaved> tagCombinationListSavedObservable,
            IObserver<CachedValueUpdated<int, TagCombinationList>> tagCombinationListCacheUpdatedObserver)
        {
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _tagCombinationListCacheUpdatedObserver = tagCombinationListCacheUpdatedObserver;
            // The timestamp selector tolerates a null list, which matters because a delete
            // produces a save event whose after-save value is null; the key selector has no such
            // guard.
            _cacheManager = new TimestampedValueCacheManager<int, TagCombinationList>(getTimestamp: tcl => tcl?.Timestamp, getKey: tcl => tcl.TagCombinationListId);
            _tagCombinationListSavedSubscription = tagCombinationListSavedObservable.Subscribe(OnTagCombinationListSaved);
        }

        public async Task<TagCombinationList[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            TagCombinationList[] cachedBefore;
            // The stale check and the snapshot are taken under the lock, but the database read
            // runs outside it, so save events can update the cache while the fetch is in flight.
            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                    return TagCombinationLists;
                cachedBefore = TagCombinationLists;
            }
            var tagCombinationListsFetched = await _tagCombinationListDatabase.GetAllTagCombinationListsAsync(cancellationToken).ConfigureAwait(false);
            // Staleness is checked again because another caller may have finished a refresh while
            // this one awaited. In that case the fetched lists are dropped and the current values
            // are returned.
            lock (_syncRoot)
            {
                if (_cacheManager.IsListStale(maxAge))
                {
                    // The manager receives the snapshot taken before the fetch together with the
                    // fetched lists, and each change it yields is reported.
                    foreach (var updated in _cacheManager.UpdateList(cachedBefore, tagCombinationListsFetched))
                        OnCachedUpdated(updated);
                }

                return TagCombinationLists;
            }
        }

        public void Dispose()
        {
            _tagCombinationListSavedSubscription.Dispose();
        }

        private void OnTagCombinationListSaved(TagCombinationListSaved value)
        {
            lock (_syncRoot)
            {
                // A null result means the manager made no change, so no notification is raised.
                var updated = _cacheManager.Update(key: value.TagCombinationListId, value: value.TagCombinationListAfterSave);
                if (updated != null)
                {
                    OnCachedUpdated(updated);
                }
            }
        }

        private void OnCachedUpdated(CachedValueUpdated<int, TagCombinationList> value)
        {
            // Task.Run keeps observer code from running inside the lock. Separate notifications
            // can therefore reach the observer in a different order than they were produced.
            Task.Run(() => { _tagCombinationListCacheUpdatedObserver.OnNext(value); });
        }
    }
}
