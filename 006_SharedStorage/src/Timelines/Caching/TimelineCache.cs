/*
 * Keeps timelines and their recent changes in memory, fed by timeline-saved events and by explicit
 * refreshes from the timeline service. The timeline manager decides whether an incoming timeline
 * replaces the cached one, and the change manager keeps changes per timeline, pruning them by the
 * subscriber positions that the subscription manager records. All manager access happens under one
 * lock, and each accepted timeline update goes to the change manager before it is published to
 * observers.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines.ChangeLogs;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.Caching
{
	public class TimelineCache : IDisposable, ITimelineCache
	{
		private readonly TimelineCacheTimelineManager _timelineManager;
		private readonly TimelineCacheSubscriptionManager _subscriptionManager;
		private readonly TimelineCacheChangeManager _changeManager;

		private readonly ITimelineService _timelineService;
		private readonly IDisposable _timelineSavedSubscription;
		private readonly Subject<TimelineCacheUpdated> _timelineUpdatedSubject;

		public TimelineCache(
			ITimelineService timelineService,
			IObservable<TimelineSavedEvent> timelineSavedEventObservable,
			IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			// A missing setting gives 10000, and a negative value is clamped to 0.
			var changeCacheSize = Math.Max(0, appSettingsSnapshot.Get<int?>("timeline.database.changeCacheSize") ?? 10000);

			_timelineManager = new TimelineCacheTimelineManager();
			_subscriptionManager = new TimelineCacheSubscriptionManager();
			// The change manager gets a delegate rather than the subscription manager, so it reads
			// the current positions each time it prunes.
			_changeManager = new TimelineCacheChangeManager(changeCacheSize, _subscriptionManager.GetOrderedSubscriptionPositions);

			_timelineService = timelineService;
			_timelineSavedSubscription = timelineSavedEventObservable.Subscribe(OnTimelineSaved);
			_timelineUpdatedSubject = new Subject<TimelineCacheUpdated>();
		}

		public Timeline[] Timelines => _timelineManager.Timelines;

		public Timeline Get(string timelineKey)
		{
			return _timelineManager.Get(timelineKey);
		}

		/// <summary>
		/// Guards the three managers and the update subject; service calls are awaited outside it,
		/// so it is never held across an await.
		/// </summary>
		private readonly object _changesSyncRoot = new object();

		public async Task<Timeline[]> RefreshTimelineListIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
		{
			Timeline[] cachedTimelinesBefore;
			lock (_changesSyncRoot)
			{
				if (!_timelineManager.IsTimelineListStale(maxAge))
				{
					return Timelines;
				}

				cachedTimelinesBefore = Timelines;
			}

			var loadedTimelines = await _timelineService
				.GetTimelinesAsync(cancellationToken)
				.ConfigureAwait(false);

			lock (_changesSyncRoot)
			{
				// Checked again because another caller may have refreshed the list during the
				// await; in that case the loaded result is dropped and the current list is
				// returned.
				if (_timelineManager.IsTimelineListStale(maxAge))
				{
					foreach (var timelineUpdated in _timelineManager.UpdateList(cachedTimelinesBefore, loadedTimelines))
					{
						_changeManager.Update(timelineUpdated.TimelineKey, timelineUpdated.Timeline);
						_timelineUpdatedSubject.OnNext(timelineUpdated);
					}
				}

				return Timelines;
			}
		}

		public Task<Timeline> RefreshTimelineAsync(string timelineKey, CancellationToken cancellationToken)
		{
			return RefreshTimelineAsync(timelineKey, 0, cancellationToken);
		}

		private async Task<Timeline> RefreshTimelineAsync(string timelineKey, int retryNumber, CancellationToken cancellationToken)
		{
			// Read before loading and outside the lock, so the timeline manager can compare the
			// loaded timeline with what was cached when loading began.
			var cachedTimelineBefore = Get(timelineKey);

			var loadedTimeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);

			lock (_changesSyncRoot)
			{
				try
				{
					var timelineUpdated = _timelineManager.Update(timelineKey, cachedTimelineBefore, loadedTimeline);
					// Null means the manager did not accept the loaded timeline, so the currently
					// cached one is returned.
					if (timelineUpdated == null)
					{
						return Get(timelineKey);
					}

					_changeManager.Update(timelineUpdated.TimelineKey, timelineUpdated.Timeline);
					_timelineUpdatedSubject.OnNext(timelineUpdated);
					return timelineUpdated.Timeline;
				}
				catch (LatestVersionNotKnownException) when (retryNumber < 4)
				{
				}
			}

			// Reached only after LatestVersionNotKnownException with retryNumber 0 to 3, so at
			// most five loads are made and the fifth failure propagates. The retry runs outside
			// the lock.
			return await RefreshTimelineAsync(timelineKey, retryNumber + 1, cancellationToken);
		}

		public IObservable<TimelineCacheUpdated> Observe()
		{
			// Notifications are raised inside the lock, and ObserveOn moves their delivery onto
			// the task pool scheduler.
			return _timelineUpdatedSubject.ObserveOn(Schedulers.TaskPool);
		}

		public Guid CreateChangeSubscription(string timelineKey, RandomSequence position)
		{
			lock (_changesSyncRoot)
			{
				return _subscriptionManager.CreateChangeSubscription(timelineKey, position);
			}
		}

		public void UpdateChangeSubscription(Guid subscription, RandomSequence position)
		{
			lock (_changesSyncRoot)
			{
				_subscriptionManager.UpdateChangeSubscription(subscription, position);
				// The position is updated first so that the pruning which follows sees it.
				_changeManager.RemoveUnsubscribedChanges(_subscriptionManager.GetTimelineKey(subscription));
			}
		}

		public void DeleteChangeSubscription(Guid subscription)
		{
			lock (_changesSyncRoot)
			{
				// The key is read and pruning runs while the subscription still exists; it is
				// deleted last.
				_changeManager.RemoveUnsubscribedChanges(_subscriptionManager.GetTimelineKey(subscription));
				_subscriptionManager.DeleteChangeSubscription(subscription);
			}
		}

		public Change[] GetChanges(string timelineKey, RandomSequence afterChange, int maxChangeCount)
		{
			lock (_changesSyncRoot)
			{
				return _changeManager.GetChanges(timelineKey, afterChange, maxChangeCount);
			}
		}

		public bool IsChangeCacheValid(string timelineKey, RandomSequence afterChange)
		{
			lock (_changesSyncRoot)
			{
				return _changeManager.IsChangeCacheValid(timelineKey, afterChange);
			}
		}

		public void Dispose()
		{
			_timelineSavedSubscription.Dispose();
		}

		private void OnTimelineSaved(TimelineSavedEvent value)
		{
			using (Profiler.NewTask("TimelineCache.OnTimelineSaved"))
			{
				lock (_changesSyncRoot)
				{
					// Changes and observers are updated only when the timeline manager accepts the
					// saved timeline.
					if (_timelineManager.Update(value.TimelineKey, value.TimelineAfterSave))
					{
						_changeManager.Update(value);
						_timelineUpdatedSubject.OnNext(new TimelineCacheUpdated(value.TimelineKey, value.TimelineAfterSave));
					}
				}
			}
		}
	}
}
