/*
 * Keeps one generated report in step with the changes of one timeline, tracking a server-side
 * timeline subscription, the report's own position and a change subscription in the local timeline
 * cache. Reads of the current situation go through an immutable TimelineReportUpdaterState
 * snapshot that is swapped only inside UpdateState under a plain lock. UpdateAsync, RepairAsync,
 * DeleteReportAndSubscriptionAsync and the background refresh loop run their slow, awaited work
 * one at a time through a separate async lock. RepairAsync deletes whatever pieces no longer
 * match, UpdateAsync recreates missing pieces and feeds new changes into the report,
 * OnTimelineCacheUpdated pushes cache changes into the snapshot, and Dispose releases the cache
 * change subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting
{
    public class TimelineReportUpdater : IDisposable
    {
        #region Properties

        public bool IsValid => _state.IsValid;

        public bool TimelineExists => _state.Timeline != null;

        /// <summary>
        /// Also true when the report generator has said the timeline requires an update, even with
        /// no new changes; that flag is cleared whenever the snapshot's report or timeline object
        /// changes.
        /// </summary>
        public bool HasChanges => _state.HasChanges || _timelineRequiresUpdate;

        public bool IsRealTime => _state.IsRealTime;

        public Timeline Timeline => _state.Timeline;

        public string TimelinePublishKey { get; }

        #endregion

        #region Fields

        private readonly ITimelineService _timelineService;
        private readonly ITimelineCache _timelineCache;
        private readonly IReportGenerator _reportGenerator;
        private readonly string _timelineKey;
        /// <summary>
        /// Handle of the cache change subscription created in the constructor at the report's
        /// position; it is moved after each processed batch and deleted in Dispose.
        /// </summary>
        private readonly Guid _timelineCacheChangeSubscription;
        /// <summary>
        /// Current snapshot; it is replaced as a whole and never modified, so readers outside the
        /// locks still see one consistent set of values.
        /// </summary>
        private TimelineReportUpdaterState _state;
        /// <summary>
        /// Set by the background loop from the report generator's answer and reset by UpdateState;
        /// it lets UpdateAsync run the generator once even when there are no new changes.
        /// </summary>
        private bool _timelineRequiresUpdate;
        /// <summary>
        /// Guards the swap of _state together with _timelineRequiresUpdate; it is held only briefly
        /// and never across an await.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Keeps the awaited service work one at a time; LockWorkerAsync waits on it with a
        /// one-minute timeout.
        /// </summary>
        private readonly AsyncLock _workerLock = new AsyncLock();

        #endregion

        #region Constructors

        public TimelineReportUpdater(ITimelineService timelineService, ITimelineCache timelineCache, IReportGenerator reportGenerator, string timelineKey, string timelinePublishKey, TimelineSubscription timelineSubscription, Report report, CancellationToken cancellationToken)
        {
            _timelineService = timelineService;
            _timelineCache = timelineCache;
            _reportGenerator = reportGenerator;
            _timelineKey = timelineKey;
            TimelinePublishKey = timelinePublishKey;
            lock (_syncRoot)
            {
                _timelineCacheChangeSubscription = _timelineCache.CreateChangeSubscription(timelineKey, report?.SubscriptionPosition);
                var timeline = _timelineCache.Get(timelineKey);
                // A cached timeline with another key, another publish key, or one the generator
                // rejects is treated as absent, which leaves the first snapshot invalid.
                if (!IsTimelineValid(timeline))
                    timeline = null;
                UpdateState(_ => CreateTimelineReportUpdateState(timeline, timelineSubscription, report, null));
            }

            // The refresh loop runs unobserved until the cancellation token fires; Dispose does
            // not stop it.
            StartRefreshingTimelineRequiresUpdateAsync(cancellationToken).Forget();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when at least one batch went through the generator. It returns false
        /// when nothing was pending, when onlyIfRealTime is set and the cache cannot supply the
        /// changes, or when no changes came back and no update was requested. Any failure is stored
        /// in the snapshot and rethrown as TimelineReportException.
        /// </summary>
        public async Task<bool> UpdateAsync(bool onlyIfRealTime, int maxChanges, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UpdateAsync), $"OnlyIfRealTime: {onlyIfRealTime}"))
                using (await LockWorkerAsync(cancellationToken).ConfigureAwait(false))
                {
                    var state = _state;
                    // Checked before any service call, so a call with nothing to do never touches
                    // the server; && binds tighter, so this reads !HasChanges || (onlyIfRealTime
                    // && !IsRealTime).
                    if (!HasChanges || onlyIfRealTime && !state.IsRealTime)
                        return false;

                    try
                    {
                        // ReSharper disable AccessToModifiedClosure
                        Change[] changes;
                        IEnumerable<Change[]> changeBatches;
                        TimelineSubscription createdTimelineSubscription;
                        TimelineSubscription updatedTimelineSubscription;
                        RandomSequence newSubscriptionTimestamp;

                        // Without a server subscription, one is created first, and the snapshot is
                        // rebuilt with no report, so the generator below starts from
                        // Report.CreateNew.
                        if (state.Subscription == null)
                        {
                            createdTimelineSubscription = await _timelineService
                                .CreateSubscriptionAsync(ReportNames.GetPublicName(_reportGenerator), _timelineKey, TimelinePublishKey, cancellationToken)
                                .ConfigureAwait(false);

                            state = UpdateState(s => CreateTimelineReportUpdateState(s.Timeline, createdTimelineSubscription, null, null));
                        }
                        else if (state.Report != null && !Equals(state.Subscription.SubscriptionPosition, state.Report.SubscriptionPosition))
                        {
                            // When the report's position differs from the server subscription's,
                            // the server position is moved to the report's before new changes are
                            // read, passing the old timestamp and keeping the new one that comes
                            // back.
                            newSubscriptionTimestamp = await _timelineService
                                .UpdateSubscriptionAsync(state.Subscription.SubscriptionKey, state.ReportSubscriptionPosition, state.Subscription.Timestamp, cancellationToken)
                                .ConfigureAwait(false);

                            updatedTimelineSubscription = state.Subscription.UpdateSubscriptionPosition(state.ReportSubscriptionPosition).SetTimestamp(newSubscriptionTimestamp);

                            state = UpdateState(s => CreateTimelineReportUpdateState(s.Timeline, updatedTimelineSubscription, s.Report, null));
                        }
                        else
                        {
                            // Rebuilt from the same parts so IsRealTime and HasChanges are
                            // recomputed against the current cache contents.
                            state = UpdateState(s => CreateTimelineReportUpdateState(s.Timeline, s.Subscription, s.Report, s.Exception));
                        }

                        // IsRealTime may have changed with the rebuilt snapshot, so the
                        // real-time-only check is repeated.
                        if (onlyIfRealTime && !state.IsRealTime)
                            return false;
                        if (state.IsRealTime)
                        {
                            // In real time, the changes after the report's position come from the
                            // local cache; otherwise they come from the timeline service. Either
                            // way, at most maxChanges are asked for.
                            changes = _timelineCache.GetChanges(_timelineKey, state.Report?.SubscriptionPosition, maxChanges);
                        }
                        else
                        {
                            var getReportChangesResult = await _timelineService
                                .GetNewChangesAsync(_timelineKey, state.Report?.SubscriptionPosition, maxChanges, cancellationToken)
                                .ConfigureAwait(false);

                            changes = getReportChangesResult.Changes;
                        }

                        // With no changes but a pending timeline update, BatchChanges yields one
                        // empty batch, so the generator still runs once.
                        if (changes.Any() || _timelineRequiresUpdate)
                        {
                            changeBatches = BatchChanges(changes);
                            foreach (var changeBatch in changeBatches)
                            {
                                // Each batch starts from the report produced by the previous one;
                                // when there is no report, a new one is created under the
                                // generator's name for the current subscription.
                                var updatedReport = await _reportGenerator
                                    .UpdateReportAsync(state.Report ?? Report.CreateNew(ReportNames.Get(_reportGenerator), state.Subscription), state.Timeline, changeBatch, cancellationToken)
                                    .ConfigureAwait(false);

                                // The cache change subscription is moved to the report's new
                                // position before the snapshot is swapped, so both stay at the
                                // same position.
                                _timelineCache.UpdateChangeSubscription(_timelineCacheChangeSubscription, updatedReport.SubscriptionPosition);

                                // Putting in a new Report object clears _timelineRequiresUpdate
                                // through UpdateState.
                                state = UpdateState(s => CreateTimelineReportUpdateState(s.Timeline, s.Subscription, updatedReport, null));

                                // The same alignment as before the fetch, repeated for each batch
                                // so the server position follows the report after every batch
                                // rather than only at the end.
                                if (state.Report != null && !Equals(state.Subscription.SubscriptionPosition, state.Report.SubscriptionPosition))
                                {
                                    newSubscriptionTimestamp = await _timelineService
                                        .UpdateSubscriptionAsync(state.Subscription.SubscriptionKey, state.ReportSubscriptionPosition, state.Subscription.Timestamp, cancellationToken)
                                        .ConfigureAwait(false);

                                    updatedTimelineSubscription = state.Subscription.UpdateSubscriptionPosition(state.ReportSubscriptionPosition).SetTimestamp(newSubscriptionTimestamp);

                                    state = UpdateState(s => CreateTimelineReportUpdateState(s.Timeline, updatedTimelineSubscription, s.Report, null));
                                }
                            }

                            return true;
                        }
                        // ReSharper restore AccessToModifiedClosure
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        // The failure is kept in the snapshot, which makes IsValid false until
                        // RepairAsync rebuilds it.
                        UpdateState(s => CreateTimelineReportUpdateState(s.Timeline, s.Subscription, s.Report, e));
                        throw new TimelineReportException(this, $"Error updating report. {GetReportDetails()}", e);
                    }
                }
        }

        /// <summary>
        /// Reconciles the stored report, the server subscription and the timeline after the
        /// snapshot became invalid, deleting whatever no longer matches so the next UpdateAsync can
        /// recreate it. Each branch returns the IsValid of the snapshot it leaves behind. The early
        /// IsValid check is made without taking the worker lock.
        /// </summary>
        public async Task<bool> RepairAsync(CancellationToken cancellationToken)
        {
            if (_state.IsValid)
                return true;

            using (await LockWorkerAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    // All three are reloaded from their sources rather than taken from the
                    // snapshot, which may hold an exception or stale data.
                    var report = await GetUpdatedReportAsync(cancellationToken).ConfigureAwait(false);
                    var timelineSubscription = await GetUpdatedTimelineSubscriptionAsync(cancellationToken).ConfigureAwait(false);
                    var timeline = await _timelineCache.RefreshTimelineAsync(_timelineKey, cancellationToken).ConfigureAwait(false);
                    // Set before any deletion, so an error below reports details of the reloaded
                    // timeline.
                    UpdateState(s => CreateTimelineReportUpdateState(timeline, timelineSubscription, report, null));
                    if (timeline == null)
                    {
                        //Timeline does not exist anymore => Delete report and timeline subscription
                        if (timelineSubscription != null)
                            await _timelineService.DeleteSubscriptionAsync(timelineSubscription.SubscriptionKey, timelineSubscription.Timestamp, cancellationToken).ConfigureAwait(false);
                        if (report != null)
                            await _reportGenerator.DeleteReportAsync(report.TimelinePublishKey, report.Timestamp, cancellationToken).ConfigureAwait(false);

                        //Return, because fixing for non existing timeline is finished
                        return UpdateState(s => CreateTimelineReportUpdateState(null, null, null, null)).IsValid;
                    }

                    // A timeline with another key or publish key, or one rejected by the
                    // generator, is dropped from the snapshot; nothing is deleted on the server in
                    // this case.
                    if (!IsTimelineValid(timeline))
                    {
                        //Timeline is not valid for this report generator => Recreate
                        return UpdateState(s => CreateTimelineReportUpdateState(null, null, null, null)).IsValid;
                    }

                    if (timelineSubscription != null)
                    {
                        // A subscription must both fit the timeline and point at a change the
                        // timeline service still holds.
                        var isSubscriptionValid = timelineSubscription.IsValidForTimeline(timeline);
                        if (isSubscriptionValid)
                            isSubscriptionValid = await _timelineService.TimelineContainsChangeAsync(_timelineKey, timelineSubscription.SubscriptionPosition, cancellationToken).ConfigureAwait(false);

                        if (!isSubscriptionValid)
                        {
                            //Invalid timeline subscription => Delete report, Recreate timeline subscription
                            await _timelineService.DeleteSubscriptionAsync(timelineSubscription.SubscriptionKey, timelineSubscription.Timestamp, cancellationToken).ConfigureAwait(false);
                            if (report != null)
                                await _reportGenerator.DeleteReportAsync(report.TimelinePublishKey, report.Timestamp, cancellationToken).ConfigureAwait(false);
                            return UpdateState(s => CreateTimelineReportUpdateState(timeline, null, null, null)).IsValid;
                        }

                        // The report gets the same two checks, against the subscription and then
                        // against the timeline's changes.
                        var isReportValid = report.IsValidForTimelineSubscription(timelineSubscription);
                        if (isReportValid)
                            isReportValid = await _timelineService.TimelineContainsChangeAsync(_timelineKey, report.SubscriptionPosition, cancellationToken).ConfigureAwait(false);

                        if (!isReportValid)
                        {
                            //Invalid or non existent report => delete timeline subscription, Recreate report
                            if (report != null)
                                await _reportGenerator.DeleteReportAsync(report.TimelinePublishKey, report.Timestamp, cancellationToken).ConfigureAwait(false);
                            // The subscription is deleted only when no report exists or the report
                            // carries this subscription's key; with a different key, only the
                            // report is removed.
                            if (report == null || timelineSubscription.SubscriptionKey == report.SubscriptionKey)
                                await _timelineService.DeleteSubscriptionAsync(timelineSubscription.SubscriptionKey, timelineSubscription.Timestamp, cancellationToken).ConfigureAwait(false);
                            return UpdateState(s => CreateTimelineReportUpdateState(timeline, null, null, null)).IsValid;
                        }

                        // Both are valid but their positions differ: the server subscription is
                        // moved to the report's position, and the snapshot takes the new timestamp
                        // and position.
                        if (!Equals(report.SubscriptionPosition, timelineSubscription.SubscriptionPosition))
                        {
                            var newSubscriptionTimestamp = await _timelineService
                                .UpdateSubscriptionAsync(timelineSubscription.SubscriptionKey, report.SubscriptionPosition, timelineSubscription.Timestamp, cancellationToken)
                                .ConfigureAwait(false);

                            UpdateState(s => CreateTimelineReportUpdateState(s.Timeline, s.Subscription.SetTimestamp(newSubscriptionTimestamp).UpdateSubscriptionPosition(report.SubscriptionPosition), report, null));
                        }
                    }
                    else
                    {
                        // A report without a subscription is deleted; the next UpdateAsync then
                        // creates the subscription and a new report.
                        if (report != null)
                        {
                            //Report exists, but subscription does not => Delete report, Recreate timeline subscription
                            await _reportGenerator.DeleteReportAsync(report.TimelinePublishKey, report.Timestamp, cancellationToken).ConfigureAwait(false);
                            return UpdateState(s => CreateTimelineReportUpdateState(timeline, null, null, null)).IsValid;
                        }
                    }
                }
                catch (Exception e)
                {
                    UpdateState(s => CreateTimelineReportUpdateState(s.Timeline, s.Subscription, s.Report, e));
                    throw new TimelineReportException(this, $"Error repairing report. {GetReportDetails()}", e);
                }
                // Reached when the subscription was kept or when neither subscription nor report
                // exists; the result then comes from the snapshot built above.
                return _state.IsValid;
            }
        }

        /// <summary>
        /// Reloads the report and subscription, deletes both and leaves a snapshot holding only the
        /// refreshed timeline. Unlike RepairAsync, failures here are not recorded in the snapshot.
        /// </summary>
        public async Task DeleteReportAndSubscriptionAsync(CancellationToken cancellationToken)
        {
            using (await LockWorkerAsync(cancellationToken).ConfigureAwait(false))
            {
                var report = await GetUpdatedReportAsync(cancellationToken).ConfigureAwait(false);
                var timelineSubscription = await GetUpdatedTimelineSubscriptionAsync(cancellationToken).ConfigureAwait(false);
                var timeline = await _timelineCache.RefreshTimelineAsync(_timelineKey, cancellationToken).ConfigureAwait(false);
                UpdateState(s => CreateTimelineReportUpdateState(timeline, timelineSubscription, report, null));

                if (report != null)
                    await _reportGenerator.DeleteReportAsync(report.TimelinePublishKey, report.Timestamp, cancellationToken).ConfigureAwait(false);

                if (timelineSubscription != null)
                    await _timelineService.DeleteSubscriptionAsync(timelineSubscription.SubscriptionKey, timelineSubscription.Timestamp, cancellationToken).ConfigureAwait(false);

                UpdateState(s => CreateTimelineReportUpdateState(timeline, null, null, null));
            }
        }

        /// <summary>
        /// Only the cache change subscription is released; the background loop stops only through
        /// the constructor's cancellation token.
        /// </summary>
        public void Dispose()
        {
            _timelineCache.DeleteChangeSubscription(_timelineCacheChangeSubscription);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Derives the flags from the four parts. For example, if the timeline's last change id is
        /// C5 and the report's position is C3, HasChanges is true; with the report at C5 it is
        /// false, and with no report it is true once the timeline has any change. IsRealTime also
        /// requires the cache to hold the changes after the report's position.
        /// </summary>
        private TimelineReportUpdaterState CreateTimelineReportUpdateState(Timeline timeline, TimelineSubscription timelineSubscription, Report reportSubscription, Exception exception)
        {
            var isValid = exception == null
                          && timeline != null
                          && IsTimelineValid(timeline)
                          && timelineSubscription.IsValidForTimeline(timeline)
                          && reportSubscription.IsValidForTimelineSubscription(timelineSubscription);

            var timelineLastChangeId = timeline?.GetLastChangeId();

            var hasChanges = isValid && timelineLastChangeId != null && (reportSubscription == null || !Equals(reportSubscription.SubscriptionPosition, timelineLastChangeId));

            var isRealTime = isValid && _timelineCache.IsChangeCacheValid(timeline.TimelineKey, reportSubscription?.SubscriptionPosition);

            return new TimelineReportUpdaterState(isValid, hasChanges, isRealTime, timeline, timelineSubscription, reportSubscription, exception);
        }

        /// <summary>
        /// The key and publish key must match the ones this updater was built for, and the
        /// generator must accept the timeline.
        /// </summary>
        private bool IsTimelineValid(Timeline timeline)
        {
            return timeline != null
                   && timeline.TimelineKey == _timelineKey
                   && timeline.PublishKey == TimelinePublishKey
                   && _reportGenerator.IsTimelineValid(timeline);
        }

        /// <summary>
        /// Replaces the snapshot only when it holds a timeline with this key and the cache now has
        /// a different timestamp for it; a null key means this updater's own timeline. If the cache
        /// no longer has the timeline, the timestamps differ and the snapshot becomes invalid. A
        /// new timeline object also clears the requires-update flag, so the loop asks the generator
        /// again.
        /// </summary>
        public void OnTimelineCacheUpdated(string timelineKey)
        {
            if (timelineKey == null)
                timelineKey = _timelineKey;
            UpdateState(s =>
            {
                if (s.Timeline != null && timelineKey == s.Timeline.TimelineKey)
                {
                    var timeline = _timelineCache.Get(timelineKey);
                    if (!Equals(timeline?.Timestamp, s.Timeline?.Timestamp))
                        return CreateTimelineReportUpdateState(timeline, s.Subscription, s.Report, s.Exception);
                }
                return s;
            });
        }

        /// <summary>
        /// Applies update to the current snapshot inside the lock and returns the result. The
        /// requires-update flag survives only while the new snapshot is valid and keeps the same
        /// Report and Timeline objects, because the loop got the generator's answer for those
        /// objects.
        /// </summary>
        private TimelineReportUpdaterState UpdateState(Func<TimelineReportUpdaterState, TimelineReportUpdaterState> update)
        {
            lock (_syncRoot)
            {
                var state = update(_state);
                if (state == null || !state.IsValid
                                  || !ReferenceEquals(state.Report, _state?.Report)
                                  || !ReferenceEquals(state.Timeline, _state?.Timeline))
                    _timelineRequiresUpdate = false;
                _state = state;
                return _state;
            }
        }

        /// <summary>
        /// Once a minute, when the snapshot has been replaced since the last pass and its timeline
        /// or report differs, asks the generator whether the timeline requires an update. The
        /// answer is kept only if the snapshot is still the one it was computed for; a swap in
        /// between discards it. Other errors are logged and retried after the same delay, and
        /// cancellation ends the loop.
        /// </summary>
        private async Task StartRefreshingTimelineRequiresUpdateAsync(CancellationToken cancellationToken)
        {
            Profiler.ClearTask();
            TimelineReportUpdaterState state = null;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (!ReferenceEquals(state, _state))
                        using (Profiler.Task("TimelineReportUpdater.RefreshTimelineRequiresUpdate"))
                        {
                            using (await LockWorkerAsync(cancellationToken).ConfigureAwait(false))
                            {
                                // Compared by reference: a snapshot rebuilt with the same timeline
                                // and report, as UpdateAsync's else branch does, needs no new
                                // query.
                                var isTimelineOrReportChanged = !ReferenceEquals(state?.Timeline, _state?.Timeline) || !ReferenceEquals(state?.Report, _state?.Report);
                                state = _state;
                                if (isTimelineOrReportChanged && state != null && state.IsValid)
                                {
                                    var timelineRequiresUpdate = await _reportGenerator.DoesTimelineRequireUpdateAsync(state.Report, state.Timeline, cancellationToken).ConfigureAwait(false);
                                    lock (_syncRoot)
                                    {
                                        if (ReferenceEquals(state, _state))
                                            _timelineRequiresUpdate = timelineRequiresUpdate;
                                    }
                                }
                            }
                        }

                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
                }
                catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
                {
                    break;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
                }
            }

        }

        /// <summary>
        /// Looked up by the generator's public name and the publish key, which are also passed to
        /// CreateSubscriptionAsync in UpdateAsync.
        /// </summary>
        private Task<TimelineSubscription> GetUpdatedTimelineSubscriptionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _timelineService.GetSubscriptionAsync(ReportNames.GetPublicName(_reportGenerator), TimelinePublishKey, cancellationToken);
        }

        private Task<Report> GetUpdatedReportAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _reportGenerator.GetReportAsync(TimelinePublishKey, cancellationToken);
        }

        /// <summary>
        /// Builds the context appended to TimelineReportException messages, adding the owner and
        /// schema type when the snapshot has a timeline.
        /// </summary>
        private string GetReportDetails()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("ReportName: {0}; TimelineKey: {1}, PublishKey: {2}",
                            _reportGenerator,
                            _timelineKey,
                            TimelinePublishKey);

            var timeline = _state.Timeline;
            if (timeline != null)
            {
                sb.AppendFormat("; {0}: {1}; {2}: {3}",
                                nameof(timeline.OwnerId), timeline.OwnerId,
                                nameof(timeline.Schema), timeline.Schema.Type);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every worker path goes through here so all use the same one-minute wait on _workerLock;
        /// disposing the returned handle releases the lock.
        /// </summary>
        private async Task<IDisposable> LockWorkerAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(LockWorkerAsync)))
            {
                return await _workerLock.LockAsync(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Splits the changes, in order, into runs with the same IsUndo value, so each batch is all
        /// undos or all non-undos. For example, IsUndo values false, false, true, false give
        /// batches of 2, 1 and 1. An empty input yields one empty batch.
        /// </summary>
        private IEnumerable<Change[]> BatchChanges(Change[] changes)
        {
            bool? isUndo = null;
            List<Change> batch = null;
            foreach (var change in changes)
            {
                if (change.IsUndo != isUndo)
                {
                    if (batch != null)
                        yield return batch.ToArray();
                    batch = new List<Change>();
                    isUndo = change.IsUndo;
                }
                batch.Add(change);
            }
            yield return (batch ?? new List<Change>()).ToArray();
        }

        #endregion
    }
}
