/*
 * Caches non-deleted users in memory by id, user key and access token. Changes come from two
 * sources, user-saved events and periodic full reloads from the database. Every change is applied
 * through the timestamped cache manager. Each resulting update then refreshes both lookup
 * dictionaries and is published to observers. A single lock guards the manager and both
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Caching;

namespace Shared.Storage.Users.Caching
{
    public class UserCache : IDisposable
    {
        private readonly IUserDatabase _userDatabase;
        private readonly TimestampedValueCacheManager<int, ServerUser> _cacheManager;
        private readonly IDisposable _userSavedSubscription;
        private readonly Subject<CachedValueUpdated<int, ServerUser>> _cacheUpdatedSubject;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// User keys match case-insensitively, so "Alice" and "alice" find the same user.
        /// </summary>
        private readonly Dictionary<string, ServerUser> _userByUserKey = new Dictionary<string, ServerUser>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tokens use the default comparer, so matching is exact and case-sensitive.
        /// </summary>
        private readonly Dictionary<string, ServerUser> _userByAccessToken = new Dictionary<string, ServerUser>();

        public UserCache(IUserDatabase userDatabase, IObservable<UserSaved> userSavedObservable)
        {
            _userDatabase = userDatabase;
            // The cache manager compares users by timestamp and keys them by UserId.
            _cacheManager = new TimestampedValueCacheManager<int, ServerUser>(u => u?.Timestamp, u => u.UserId);
            _userSavedSubscription = userSavedObservable.Subscribe(OnUserSaved);
            _cacheUpdatedSubject = new Subject<CachedValueUpdated<int, ServerUser>>();
        }

        /// <summary>
        /// Reads the manager's values without taking the lock.
        /// </summary>
        public ServerUser[] Users => _cacheManager.Values;

        public ServerUser Get(int userId)
        {
            lock (_syncRoot)
            {
                return _cacheManager.Get(userId);
            }
        }

        public ServerUser GetByUserKey(string userKey)
        {
            lock (_syncRoot)
            {
                return _userByUserKey.GetValueOrDefault(userKey);
            }
        }

        public ServerUser GetByAccessToken(string accessToken)
        {
            lock (_syncRoot)
            {
                return accessToken == null ? null : _userByAccessToken.GetValueOrDefault(accessToken);
            }
        }

        /// <summary>
        /// Uses a double-checked refresh. The database is queried outside the lock so lookups are
        /// not blocked while it runs. Staleness is tested again afterwards because a concurrent
        /// refresh may already have updated the list.
        /// </summary>
        public async Task<ServerUser[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            ServerUser[] cachedBefore;
            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                {
                    return Users;
                }

                // This snapshot lets UpdateList tell which users were added, changed or removed
                // since the query started.
                cachedBefore = Users;
            }

            var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken);

            lock (_syncRoot)
            {
                if (_cacheManager.IsListStale(maxAge))
                {
                    foreach (var update in _cacheManager.UpdateList(cachedBefore, allUsers))
                    {
                        OnCacheUpdated(update);
                    }
                }

                return Users;
            }
        }

        public IObservable<CachedValueUpdated<int, ServerUser>> Observe()
        {
            return _cacheUpdatedSubject.ObserveOn(Schedulers.TaskPool);
        }

        public void Dispose()
        {
            _userSavedSubscription.Dispose();
        }

        private void OnUserSaved(UserSaved value)
        {
            lock (_syncRoot)
            {
                // A user saved as deleted is passed as null, so it leaves the cache just as if it
                // were removed.
                var update = _cacheManager.Update(
                    value.UserId,
                    value.UserAfterSave?.Deleted == true ? null : value.UserAfterSave);

                // A null result means the manager recorded no change, so the indexes stay as they
                // are and no event is raised.
                if (update != null)
                {
                    OnCacheUpdated(update);
                }
            }
        }

        /// <summary>
        /// Finds the user's previous key by a linear scan over UserId and drops it first. A renamed
        /// key therefore leaves no stale entry, and a removal (null value) only deletes.
        /// </summary>
        private void UpdateUserByUserKey(CachedValueUpdated<int, ServerUser> update)
        {
            var existingUserKey = _userByUserKey.Where(u => u.Value.UserId == update.Key).Select(u => u.Key).FirstOrDefault();
            if (existingUserKey != null)
            {
                _userByUserKey.Remove(existingUserKey);
            }

            if (update.Value != null)
            {
                _userByUserKey[update.Value.UserKey] = update.Value;
            }
        }

        private void UpdateUserByAccessToken(CachedValueUpdated<int, ServerUser> update)
        {
            var existingAccessToken = _userByAccessToken.Where(u => u.Value.UserId == update.Key).Select(u => u.Key).FirstOrDefault();
            if (existingAccessToken != null)
            {
                _userByAccessToken.Remove(existingAccessToken);
            }

            // Users without a token are removed from the token index and not re-added.
            if (update.Value?.Token != null)
            {
                _userByAccessToken[update.Value.Token] = update.Value;
            }
        }

        /// <summary>
        /// Both indexes are updated before publishing, while the caller still holds the lock.
        /// </summary>
        private void OnCacheUpdated(CachedValueUpdated<int, ServerUser> update)
        {
            UpdateUserByUserKey(update);
            UpdateUserByAccessToken(update);

            _cacheUpdatedSubject.OnNext(update);
        }
    }
}
