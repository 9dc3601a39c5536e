/*
 * Caches categories in memory through TimestampedValueCacheManager, filling it from full loads out
 * of ICategoryDatabase and from CategorySaved events, and republishes each accepted change. All
 * access to the manager happens under one lock. The database call runs outside that lock, so saves
 * can land while a load is in flight, and the manager's before and after comparison keeps them.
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
    public class CategoryCache : IDisposable
    {
        private readonly ICategoryDatabase _categoryDatabase;
        private readonly TimestampedValueCacheManager<int, Category> _cacheManager;
        private readonly IDisposable _categorySavedSubscription;
        private readonly Subject<CachedValueUpdated<int, Category>> _cacheUpdatedSubject;

        public Category[] Categories => _cacheManager.Values;

        private readonly object _syncRoot = new object();

        public CategoryCache(ICategoryDatabase categoryDatabase, IObservable<CategorySaved> categorySavedObservable)
        {
            _categoryDatabase = categoryDatabase;
            // The timestamp selector tolerates null because the manager passes null values to it;
            // entries are keyed by CategoryId.
            _cacheManager = new TimestampedValueCacheManager<int, Category>(te => te?.Timestamp, te => te.CategoryId);
            _categorySavedSubscription = categorySavedObservable.Subscribe(OnCategorySaved);
            _cacheUpdatedSubject = new Subject<CachedValueUpdated<int, Category>>();
        }

        public Category Get(int categoryId)
        {
            lock (_syncRoot)
            {
                return _cacheManager.Get(categoryId);
            }
        }

        public async Task<Category[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            Category[] cachedBefore;
            lock (_syncRoot)
            {
                // A fresh list is returned at once without touching the database.
                if (!_cacheManager.IsListStale(maxAge))
                    return Categories;
                // Snapshot taken before the load; UpdateList needs it to spot entries changed by
                // saves during the load.
                cachedBefore = Categories;
            }

            var categories = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false);

            lock (_syncRoot)
            {
                // Checked again because another refresh may have finished during the await; then
                // this load is dropped and the current list returned.
                if (_cacheManager.IsListStale(maxAge))
                {
                    foreach (var updated in _cacheManager.UpdateList(cachedBefore, categories))
                    {
                        // Raised under the lock, in the order the manager yields them.
                        _cacheUpdatedSubject.OnNext(updated);
                    }
                }

                return Categories;
            }
        }

        public IObservable<CachedValueUpdated<int, Category>> Observe()
        {
            // Subscribers are called through the task pool scheduler, not on the thread that
            // raised the change while holding the lock.
            return _cacheUpdatedSubject.ObserveOn(Schedulers.TaskPool);
        }

        public void Dispose()
        {
            _categorySavedSubscription.Dispose();
        }

        private void OnCategorySaved(CategorySaved value)
        {
            lock (_syncRoot)
            {
                // The event key prefers the before-save category; a null after-save value removes
                // the entry.
                var updated = _cacheManager.Update(value.CategoryId, value.CategoryAfterSave);
                if (updated != null)
                {
                    _cacheUpdatedSubject.OnNext(updated);
                }
            }
        }
    }
}
