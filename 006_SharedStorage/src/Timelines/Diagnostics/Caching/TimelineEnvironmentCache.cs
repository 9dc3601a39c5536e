/*
 * Caches timeline environments keyed by environment id. The cache is filled from database save
 * notifications and from full reloads when the list grows older than a given age. Every cache
 * mutation happens under _syncRoot. Each resulting update is pushed to subscribers of Observe.
 */
using Finkit.ManicTime.Shared;
using Shared.Storage.Caching;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.Diagnostics.Caching
{
	public class TimelineEnvironmentCache : IDisposable
	{
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
		private readonly TimestampedValueCacheManager<string, TimelineEnvironment> _cacheManager;
		private readonly IDisposable _timelineEnvironmentSavedSubscription;
		private readonly Subject<CachedValueUpdated<string, TimelineEnvironment>> _cacheUpdatedSubject;
		private readonly object _syncRoot = new object();

		public TimelineEnvironment[] TimelineEnvironments => _cacheManager.Values;

		public TimelineEnvironmentCache(TimelineEnvironmentDatabase timelineEnvironmentDatabase)
		{
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			// The timestamp selector tolerates a null environment, and the key is
			// Environment.EnvironmentId.
			_cacheManager = new TimestampedValueCacheManager<string, TimelineEnvironment>(te => te?.Timestamp, te => te.Environment.EnvironmentId);
			_timelineEnvironmentSavedSubscription = timelineEnvironmentDatabase.Observe().Subscribe(OnTimelineEnvironmentSaved);
			_cacheUpdatedSubject = new Subject<CachedValueUpdated<string, TimelineEnvironment>>();
		}

		public TimelineEnvironment Get(string environmentId)
		{
			lock (_syncRoot)
			{
				return _cacheManager.Get(environmentId);
			}
		}

		public async Task<TimelineEnvironment[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
		{
			TimelineEnvironment[] cachedBefore;
			lock (_syncRoot)
			{
				// A fresh list is returned straight away. Otherwise the current values are
				// captured, so UpdateList can compare the loaded entities against them.
				if (!_cacheManager.IsListStale(maxAge))
				{
					return TimelineEnvironments;
				}

				cachedBefore = TimelineEnvironments;
			}

			// The load runs outside the lock because a lock cannot be held across an await.
			var entities = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			lock (_syncRoot)
			{
				// Staleness is checked again because another caller may have refreshed the list
				// while this one was loading.
				if (_cacheManager.IsListStale(maxAge))
				{
					foreach (var updated in _cacheManager.UpdateList(cachedBefore, entities))
					{
						_cacheUpdatedSubject.OnNext(updated);
					}
				}

				return TimelineEnvironments;
			}
		}

		public IObservable<CachedValueUpdated<string, TimelineEnvironment>> Observe()
		{
			// Subscribers are notified on the task pool rather than on the thread that holds
			// _syncRoot.
			return _cacheUpdatedSubject.ObserveOn(Schedulers.TaskPool);
		}

		public void Dispose()
		{
			_timelineEnvironmentSavedSubscription.Dispose();
		}

		private void OnTimelineEnvironmentSaved(TimelineEnvironmentSaved value)
		{
			lock (_syncRoot)
			{
				var update = _cacheManager.Update(value.EnvironmentId, value.TimelineEnvironmentAfterSave);
				if (update != null)
				{
					_cacheUpdatedSubject.OnNext(update);
				}
			}
		}
	}
}
