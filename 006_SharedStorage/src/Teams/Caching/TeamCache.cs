/*
 * Keeps an in-memory, timestamp-aware cache of teams fed by two sources: single-team save events
 * and full reloads from the database. Get, refresh and save handling all take one lock around the
 * cache manager, and each change they produce is pushed to subscribers of Observe on the task
 * pool. Dispose only ends the save-event subscription.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Shared.Storage.Caching;

namespace Shared.Storage.Teams.Caching
{
	public class TeamCache : IDisposable
	{
		public Team[] Teams => _cacheManager.Values;

		private readonly object _syncRoot = new object();
		private readonly TeamDatabase _teamDatabase;
		private readonly TimestampedValueCacheManager<int, Team> _cacheManager;
		private readonly IDisposable _teamSavedSubscription;
		private readonly Subject<CachedValueUpdated<int, Team>> _cacheUpdatedSubject;

		public TeamCache(TeamDatabase teamDatabase, IObservable<TeamSaved> teamSavedObservable)
		{
			_teamDatabase = teamDatabase;
			_cacheManager = new TimestampedValueCacheManager<int, Team>(te => te?.Timestamp, te => te.TeamId);
			_teamSavedSubscription = teamSavedObservable.Subscribe(OnTeamSaved);
			_cacheUpdatedSubject = new Subject<CachedValueUpdated<int, Team>>();
		}

		public Team Get(int teamId)
		{
			lock (_syncRoot)
			{
				return _cacheManager.Get(teamId);
			}
		}

		public async Task<Team[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
		{
			Team[] cachedBefore;

			lock (_syncRoot)
			{
				if (! _cacheManager.IsListStale(maxAge))
				{
					return Teams;
				}

				// Snapshot taken while still locked so UpdateList can compare against what was
				// cached when the load started.
				cachedBefore = Teams;
			}

			// The database read runs outside the lock so saves and lookups are not blocked while
			// it waits.
			Team[] teamsFromDatabase = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			lock (_syncRoot)
			{
				// Rechecked because another refresh may have filled the list while the lock was
				// free; in that case this load is discarded.
				if (_cacheManager.IsListStale(maxAge))
				{
					foreach (CachedValueUpdated<int, Team> cachedValueUpdated in
						_cacheManager.UpdateList(cachedBefore, teamsFromDatabase))
					{
						_cacheUpdatedSubject.OnNext(cachedValueUpdated);
					}
				}

				return Teams;
			}
		}

		public IObservable<CachedValueUpdated<int, Team>> Observe()
		{
			return _cacheUpdatedSubject.ObserveOn(Schedulers.TaskPool);
		}

		public void Dispose()
		{
			_teamSavedSubscription.Dispose();
		}

		private void OnTeamSaved(TeamSaved value)
		{
			lock (_syncRoot)
			{
				CachedValueUpdated<int, Team> cachedValueUpdated = _cacheManager.Update(value.TeamId, value.TeamAfterSave);

				// Update can return null, in which case nothing is published.
				if (cachedValueUpdated != null)
				{
					_cacheUpdatedSubject.OnNext(cachedValueUpdated);
				}
			}
		}
	}
}
