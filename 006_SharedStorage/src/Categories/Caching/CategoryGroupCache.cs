/*
 * Keeps category groups in memory the same way CategoryCache keeps categories, keyed by
 * CategoryGroupKey. Full loads from ICategoryDatabase and CategoryGroupSaved events both feed one
 * TimestampedValueCacheManager, and each accepted change is published to observers. The manager is
 * touched only under _syncRoot, while the database read runs outside the lock.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Shared.Storage.Caching;

namespace Shared.Storage.Categories.Caching
{
    public class CategoryGroupCache : IDisposable
    {
        private readonly ICategoryDatabase _categoryDatabase;
        private readonly TimestampedValueCacheManager<CategoryGroupKey, CategoryGroup> _cacheManager;
        private readonly IDisposable _categorySavedSubscription;
        private readonly Subject<CachedValueUpdated<CategoryGroupKey, CategoryGroup>> _cacheUpdatedSubject;

        public CategoryGroup[] CategoryGroups => _cacheManager.Values;

        private readonly object _syncRoot = new object();

        public CategoryGroupCache(ICategoryDatabase categoryDatabase, IObservable<CategoryGroupSaved> categoryGroupSavedObservable)
        {
            _categoryDatabase = categoryDatabase;
            // CategoryGroupKey overrides Equals and GetHashCode, so groups with the same timeline
            // type and hash share one dictionary entry.
            _cacheManager = new TimestampedValueCacheManager<CategoryGroupKey, CategoryGroup>(te => te?.Timestamp, te => te.CategoryGroupKey);
            _categorySavedSubscription = categoryGroupSavedObservable.Subscribe(OnCategoryGroupSaved);
            _cacheUpdatedSubject = new Subject<CachedValueUpdated<CategoryGroupKey, CategoryGroup>>();
        }

        /// <summary>
        /// Returns null when the key is not cached; no database lookup is made.
        /// </summary>
        public CategoryGroup Get(CategoryGroupKey categoryGroupKey)
        {
            lock (_syncRoot)
            {
                return _cacheManager.Get(categoryGroupKey);
            }
        }

        public async Task<CategoryGroup[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            CategoryGroup[] cachedBefore;
            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                    return CategoryGroups;
                // Snapshot of the cache before the load, compared by UpdateList with the cache
                // after it so saves made meanwhile survive.
                cachedBefore = CategoryGroups;
            }

            var categoryGroups = await _categoryDatabase.GetAllCategoryGroupsAsync(cancellationToken).ConfigureAwait(false);

            lock (_syncRoot)
            {
                // A refresh that completed during the await makes this load redundant, so it is
                // discarded.
                if (_cacheManager.IsListStale(maxAge))
                {
                    // Enumerating to the end is what marks the list fresh; stopping early would
                    // leave it stale.
                    foreach (var updated in _cacheManager.UpdateList(cachedBefore, categoryGroups))
                    {
                        _cacheUpdatedSubject.OnNext(updated);
                    }
                }

                return CategoryGroups;
            }
        }

        public IObservable<CachedValueUpdated<CategoryGroupKey, CategoryGroup>> Observe()
        {
            // ObserveOn moves delivery off the lock-holding thread onto the task pool scheduler.
            return _cacheUpdatedSubject.ObserveOn(Schedulers.TaskPool);
        }

        public void Dispose()
        {
            _categorySavedSubscription.Dispose();
        }

        private void OnCategoryGroupSaved(CategoryGroupSaved value)
        {
            lock (_syncRoot)
            {
                // Save events bypass the staleness check and apply at once; an older or equal
                // timestamp is ignored and produces no event.
                var updated = _cacheManager.Update(value.CategoryGroupKey, value.CategoryGroupAfterSave);
                if (updated != null)
                {
                    _cacheUpdatedSubject.OnNext(updated);
                }
            }
        }
    }
}
