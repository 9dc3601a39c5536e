/*
 * Keeps one TimelineReportUpdater per timeline publish key, creating one for each cached timeline
 * the report generator accepts, and runs one update pass per PerformUpdateAsync call. A pass
 * prepares the generator, adds missing updaters, skips updaters still in error backoff, and
 * updates changed valid updaters in priority order; if nothing was updated, it tries to repair the
 * highest-priority invalid updater. Failures raised as TimelineReportException are counted per key
 * with a stopwatch, and both recording and clearing an error push a ReportUpdaterStatusChanged to
 * observers. Cache-update notifications from the injected observable are forwarded to every
 * updater.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting
{
	public class ReportUpdater : IDisposable
	{
		private readonly ITimelineService _timelineService;
		private readonly ITimelineCache _timelineCache;
		private readonly IReportGenerator _reportGenerator;
		private readonly IDeviceInfoReader _deviceInfoReader;
		private readonly IDisposable _timelineCacheUpdatedSubscription;

		/// <summary>
		/// Written during update, create and delete calls, and enumerated by
		/// OnTimelineCacheUpdated, which runs on the observable's callback.
		/// </summary>
		private readonly ConcurrentDictionary<string, TimelineReportUpdater> _timelineReportUpdaterByTimelinePublishKey =
			new ConcurrentDictionary<string, TimelineReportUpdater>();

		/// <summary>
		/// Per key: a stopwatch started at the latest failure and the count of failures since the
		/// error was last cleared; IsTimeForRetry reads both.
		/// </summary>
		private readonly Dictionary<string, Tuple<Stopwatch, int>> _errorByTimelinePublishKey =
			new Dictionary<string, Tuple<Stopwatch, int>>();

		/// <summary>
		/// Taken from the first DeviceInfo passed to GetPriorityPoints and then kept; a null
		/// EnvironmentId is read again on the next call.
		/// </summary>
		private string _environmentId;
		private readonly Subject<ReportUpdaterStatusChanged> _statusChangedSubject = new Subject<ReportUpdaterStatusChanged>();

		public ReportUpdater(ITimelineService timelineService,
			ITimelineCache timelineCache,
			IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable,
			IReportGenerator reportGenerator,
			IDeviceInfoReader deviceInfoReader)
		{
			_timelineService = timelineService;
			_timelineCache = timelineCache;
			_reportGenerator = reportGenerator;
			_deviceInfoReader = deviceInfoReader;

			_timelineCacheUpdatedSubscription = timelineCacheUpdatedObservable.Subscribe(OnTimelineCacheUpdated);
		}

		public IObservable<ReportUpdaterStatusChanged> Observe()
		{
			// Observers are called on the task pool scheduler, not on the thread that recorded or
			// cleared the error.
			return _statusChangedSubject.ObserveOn(Schedulers.TaskPool);
		}

		/// <summary>
		/// Returns true when a report was updated or a repair was attempted, false when nothing was
		/// done or a TimelineReportException ended the pass.
		/// </summary>
		public async Task<bool> PerformUpdateAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("PerformUpdate"))
			{
				await _reportGenerator.BeforeUpdateReportsAsync(cancellationToken)
				                      .ConfigureAwait(false);

				await TryCreateNewUpdatersAsync(_reportGenerator, cancellationToken).ConfigureAwait(false);

				// Keys are copied to an array first because ClearReportError removes from the
				// dictionary being enumerated; each removal also emits a cleared status.
				_errorByTimelinePublishKey.Keys.ToArray()
				                            .Where(pk => !_timelineReportUpdaterByTimelinePublishKey.ContainsKey(pk))
				                            .Each(ClearReportError);

				// An updater with no recorded error is always included; one with an error only
				// once its backoff has passed, e.g. after a third failure, once a minute has
				// elapsed.
				var reportUpdatersNotInError = _timelineReportUpdaterByTimelinePublishKey.Values
				                                                                         .Select(u => new
				                                                                         {
					                                                                         ReportUpdater = u,
					                                                                         Error = _errorByTimelinePublishKey.GetValueOrDefault(u.TimelinePublishKey)
				                                                                         })
				                                                                         .Where(x => x.Error == null || IsTimeForRetry(x.Error.Item1.Elapsed, x.Error.Item2))
				                                                                         .Select(x => x.ReportUpdater)
				                                                                         .ToArray();

				var reportUpdated = false;
				var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);

				try
				{
					// Publish fake cache updates to report updaters to updated time checking ranges
					reportUpdatersNotInError.Each(u => u.OnTimelineCacheUpdated(null));

					// Example: a real-time tag timeline from this environment scores 9 and runs
					// before a non-real-time computer usage timeline scoring 4.
					var reportUpdatersByPriority = reportUpdatersNotInError.Where(u => u.IsValid && u.HasChanges)
					                                                       .OrderByDescending(ru => GetPriorityPoints(ru, deviceInfo))
					                                                       .ToArray();

					foreach (var timelineReportUpdater in reportUpdatersByPriority)
					{
						var isRealTime = timelineReportUpdater.IsRealTime;
						var updated = await timelineReportUpdater.UpdateAsync(isRealTime, 5000, cancellationToken)
						                                         .ConfigureAwait(false);

						// A return without exception clears any earlier error for the key, even
						// when nothing was updated; a thrown TimelineReportException ends the loop
						// and is recorded in the catch below.
						if (_errorByTimelinePublishKey.ContainsKey(timelineReportUpdater.TimelinePublishKey))
						{
							ClearReportError(timelineReportUpdater.TimelinePublishKey);
						}

						if (updated)
						{
							reportUpdated = true;

							// Real-time updates let the loop go on, while the first non-real-time
							// update ends it, so at most one non-real-time report is updated per
							// pass.
							if (!isRealTime)
							{
								break;
							}
						}
					}

					if (!reportUpdated)
					{
						// Only one invalid updater, the one with the most priority points, is
						// chosen for repair per pass.
						var reportUpdater = reportUpdatersNotInError.OrderByDescending(ru => GetPriorityPoints(ru, deviceInfo))
						                                            .FirstOrDefault(u => !u.IsValid);
						if (reportUpdater is object)
						{
							if (! await reportUpdater.RepairAsync(cancellationToken).ConfigureAwait(false))
							{
								// The updater is removed and disposed, so a later
								// TryCreateNewUpdatersAsync can build a new one if the timeline is
								// still cached and valid; its leftover error entry is cleared at
								// the start of the next pass.
								RemoveTimelineReportUpdater(reportUpdater.TimelinePublishKey);
							}
							else if (!reportUpdater.HasChanges)
							{
								ClearReportError(reportUpdater.TimelinePublishKey);
							}

							// True is returned after any repair attempt, including a failed one.
							return true;
						}
					}
				}
				catch (TimelineReportException te)
				{
					ApplicationLog.WriteError(te);

					SetReportError(te.ReportUpdater.TimelinePublishKey, te);
				}

				return reportUpdated;
			}
		}

		private void RemoveTimelineReportUpdater(string timelinePublishKey)
		{
			if (_timelineReportUpdaterByTimelinePublishKey.TryRemove(timelinePublishKey, out var u))
			{
				u.Dispose();
			}
		}

		/// <summary>
		/// Scores a tag timeline 8 when its EnvironmentId matches this device and 6 otherwise,
		/// computer usage 4, application 2, any other type 0, and adds 1 for real-time updaters.
		/// </summary>
		private int GetPriorityPoints(TimelineReportUpdater updater, DeviceInfo deviceInfo)
		{
			if (_environmentId is null)
			{
				_environmentId = deviceInfo.EnvironmentId;
			}

			int pointsSum;
			if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
			{
				pointsSum = updater.Timeline?.EnvironmentId == _environmentId ? 8 : 6;
			}
			else if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name)
			{
				pointsSum = 4;
			}
			else if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.Application.Type.Name)
			{
				pointsSum = 2;
			}
			else
			{
				pointsSum = 0;
			}

			if (updater.IsRealTime)
			{
				pointsSum += 1;
			}

			return pointsSum;
		}

		private void SetReportError(string timelinePublishKey, Exception ex)
		{
			// The count grows by one per failure and the stopwatch restarts, so backoff is
			// measured from the latest failure; e.g. a second failure stores count 2.
			var count = _errorByTimelinePublishKey.TryGetValue(timelinePublishKey, out var previousError) ? previousError.Item2 + 1 : 1;
			_errorByTimelinePublishKey[timelinePublishKey] = Tuple.Create(Stopwatch.StartNew(), count);
			_statusChangedSubject.OnNext(new ReportUpdaterStatusChanged(timelinePublishKey, ex));
		}

		private void ClearReportError(string timelinePublishKey)
		{
			// Removing a key that has no entry does nothing, but a cleared status is still
			// emitted.
			_errorByTimelinePublishKey.Remove(timelinePublishKey);
			_statusChangedSubject.OnNext(new ReportUpdaterStatusChanged(timelinePublishKey, null));
		}

		public async Task DeleteAllReportsAsync(CancellationToken cancellationToken)
		{
			await _reportGenerator.BeforeDeleteAllReportsAsync(cancellationToken);

			// Keys are copied first because DeleteReportAsync removes entries from the map.
			foreach (var pk in _timelineReportUpdaterByTimelinePublishKey.Keys.ToArray())
			{
				await DeleteReportAsync(pk, cancellationToken)
					.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// An unknown key returns without action; if the deletion throws, the updater stays in the
		/// map.
		/// </summary>
		public async Task DeleteReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
		{
			var reportUpdater = _timelineReportUpdaterByTimelinePublishKey.GetValueOrDefault(timelinePublishKey);
			if (reportUpdater is null) return;
			await reportUpdater.DeleteReportAndSubscriptionAsync(cancellationToken)
			                   .ConfigureAwait(false);
			RemoveTimelineReportUpdater(timelinePublishKey);
		}

		private async Task TryCreateNewUpdatersAsync(IReportGenerator reportGenerator,
		                                             CancellationToken cancellationToken)
		{
			using (Profiler.Task("TryCreateNewUpdatersAsync"))
			{
				try
				{
					// Timelines that already have an updater are skipped, so each key gets at most
					// one new updater per pass.
					var newTimelines = _timelineCache.Timelines.Where(t => !_timelineReportUpdaterByTimelinePublishKey.ContainsKey(t.PublishKey) && reportGenerator.IsTimelineValid(t))
					                                 .ToArray();

					// Only preload subscriptions and reports when count is high
					Dictionary<string, TimelineSubscription> timelineSubscriptionByPublishKey = null;
					Dictionary<string, Report> reportByPublishKey = null;
					// With more than 10 new timelines, all subscriptions and reports are fetched
					// in two calls instead of two per timeline: 11 new timelines cost 2 fetches,
					// 10 cost 20.
					if (newTimelines.Length > 10)
					{
						var subscriptions = await _timelineService.GetSubscriptionsAsync(ReportNames.GetPublicName(reportGenerator), cancellationToken)
						                                          .ConfigureAwait(false);
						// ToDictionary throws on a duplicate publish key; the catch below then
						// logs it and no updaters are created in this pass.
						timelineSubscriptionByPublishKey = subscriptions.ToDictionary(ts => ts.TimelinePublishKey);

						var reports = await reportGenerator.GetReportsAsync(cancellationToken)
						                                   .ConfigureAwait(false);
						reportByPublishKey = reports.ToDictionary(r => r.TimelinePublishKey);
					}

					foreach (var timeline in newTimelines)
					{
						TimelineSubscription timelineSubscription;
						if (timelineSubscriptionByPublishKey is null)
						{
							timelineSubscription = await _timelineService
							                             .GetSubscriptionAsync(ReportNames.GetPublicName(reportGenerator), timeline.PublishKey,
								                             cancellationToken)
							                             .ConfigureAwait(false);
						}
						else
						{
							// A missing entry gives a null subscription or report to the new
							// updater, the same as the per-timeline lookups may.
							timelineSubscription = timelineSubscriptionByPublishKey.GetValueOrDefault(timeline.PublishKey);
						}

						Report report;
						if (reportByPublishKey is null)
						{
							report = await reportGenerator.GetReportAsync(timeline.PublishKey, cancellationToken)
							                              .ConfigureAwait(false);
						}
						else
						{
							report = reportByPublishKey.GetValueOrDefault(timeline.PublishKey);
						}

						var reportUpdater = new TimelineReportUpdater(_timelineService,
							_timelineCache, reportGenerator,
							timeline.TimelineKey,
							timeline.PublishKey,
							timelineSubscription,
							report,
							cancellationToken);

						// Any updater already stored under this key is disposed before being
						// replaced, so at most one live updater exists per key.
						_timelineReportUpdaterByTimelinePublishKey.GetValueOrDefault(timeline.PublishKey)?.Dispose();
						_timelineReportUpdaterByTimelinePublishKey[timeline.PublishKey] = reportUpdater;

						// A timestamp differing from the snapshot taken above means the cache
						// changed since, so the new updater is told about that timeline at once.
						if (!Equals(_timelineCache.Get(timeline.TimelineKey)?.Timestamp, timeline.Timestamp))
						{
							reportUpdater.OnTimelineCacheUpdated(timeline.TimelineKey);
						}
					}
				}
				catch (Exception ex)
				{
					// Every exception, cancellation included, is logged and swallowed, so
					// PerformUpdateAsync goes on with the updaters created so far.
					ApplicationLog.WriteError(ex);
				}
			}
		}

		private bool IsTimeForRetry(TimeSpan time, int errorCount)
		{
			TimeSpan required;
			// Backoff by failure count: 1 retries at once, 2 after 10 seconds, 3 after one minute,
			// 4 or more after ten minutes; entries start at 1, so 0 never occurs.
			if (errorCount == 1) required = TimeSpan.Zero;
			else if (errorCount == 2) required = TimeSpan.FromSeconds(10);
			else if (errorCount == 3) required = TimeSpan.FromMinutes(1);
			else required = TimeSpan.FromMinutes(10);
			return time >= required;
		}

		private void OnTimelineCacheUpdated(TimelineCacheUpdated value)
		{
			// The updated key goes to every updater, whichever timeline it names.
			_timelineReportUpdaterByTimelinePublishKey.Values.Each(u => u.OnTimelineCacheUpdated(value.TimelineKey));
		}

		public void Dispose()
		{
			// Cache notifications stop before the updaters are disposed, so none is forwarded to
			// an updater being disposed.
			_timelineCacheUpdatedSubscription.Dispose();
			_timelineReportUpdaterByTimelinePublishKey.Values.Each(u => u.Dispose());
			_statusChangedSubject.Dispose();
		}
	}

	/// <summary>
	/// A null Exception means the error for that publish key was cleared.
	/// </summary>
	public class ReportUpdaterStatusChanged
	{
		public string TimelinePublishKey { get; }
		public Exception Exception { get; }

		public ReportUpdaterStatusChanged(string timelinePublishKey, Exception exception)
		{
			TimelinePublishKey = timelinePublishKey;
			Exception = exception;
		}
	}
}
