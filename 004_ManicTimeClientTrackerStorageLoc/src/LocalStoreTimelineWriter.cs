/*
 * Collects tracker events in a concurrent queue and, on each flush, writes them to the timeline
 * store. Events are drained in batches of at most 5000. Each batch is turned into commands, then
 * into per-timeline changes, and each timeline's changes are committed in turn, with one commit
 * notification published per timeline. The batch being committed is kept in _uncommitedBatch and
 * holds per-timeline progress, so a failed flush is resumed by the next one without repeating
 * finished timelines. Flushes are serialized by an async lock, and StopAsync unsubscribes from the
 * tracker before doing a last flush.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Newtonsoft.Json;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Locking;
using Schema = Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreTimelineWriter : ILocalStoreWriter
    {
        /// <summary>
        /// Filled from the tracker subscription and drained only inside FlushAsync; the concurrent
        /// queue lets events arrive while a flush is dequeuing.
        /// </summary>
        private readonly ConcurrentQueue<TrackerEvent> _unprocessedEvents = new ConcurrentQueue<TrackerEvent>();
        /// <summary>
        /// Republishes every queued event; when Start is called with enableStore false, nothing is
        /// queued or published here.
        /// </summary>
        private readonly Subject<TrackerEvent> _receivedEventSubject = new Subject<TrackerEvent>();
        /// <summary>
        /// Emits one LocalStoreCommit after each timeline's changes are committed within a batch.
        /// </summary>
        private readonly Subject<LocalStoreCommit> _commitSubject = new Subject<LocalStoreCommit>();

        private readonly IEventTracker _eventTracker;
        private readonly ITimelineService _timelineService;
        private readonly AggregateTimelineCommandGenerator _commandGenerator;
        private readonly LocalStoreChangeGenerator _changeGenerator;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly ICommitingPropertyUpdatesHandler _commitingPropertyUpdatesHandler;
        /// <summary>
        /// Stays null unless the maxLogSize setting is positive, which is why every use goes
        /// through a null check or ?.
        /// </summary>
        private LocalStoreLog _localStoreLog;
        /// <summary>
        /// Non-null means the writer is started; Start and StopAsync use it as their guard against
        /// repeated calls.
        /// </summary>
        private IDisposable _eventTrackerSubscription;
        /// <summary>
        /// Set only while a batch is being committed; if CommitBatchAsync throws, it keeps the
        /// batch so the next FlushAsync commits it before taking new events.
        /// </summary>
        private LocalStoreBatch _uncommitedBatch;
        /// <summary>
        /// Ensures that only one flush drains the queue and commits a batch at a time.
        /// </summary>
        private readonly AsyncLock _flushLock = new AsyncLock();

        public LocalStoreTimelineWriter(
            IEventTracker eventTracker,
            ITimelineService timelineService,
            AggregateTimelineCommandGenerator commandGenerator,
            LocalStoreChangeGenerator changeGenerator,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IDeviceInfoReader deviceInfoReader,
            ICommitingPropertyUpdatesHandler commitingPropertyUpdatesHandler = null)
        {
            _eventTracker = eventTracker;
            _timelineService = timelineService;
            _commandGenerator = commandGenerator;
            _changeGenerator = changeGenerator;
            _appSettingsSnapshot = appSettingsSnapshot;
            _deviceInfoReader = deviceInfoReader;
            _commitingPropertyUpdatesHandler = commitingPropertyUpdatesHandler;
        }

        public void Start(bool enableStore)
        {
            // A second Start while subscribed does nothing, so generator state is not reset
            // mid-run.
            if (_eventTrackerSubscription != null)
                return;

            var maxLogSize = _appSettingsSnapshot.Get<int>("tracking.localStore.maxLogSize");
            if (maxLogSize > 0)
            {
                _localStoreLog = new LocalStoreLog(
                    Path.Combine(_appSettingsSnapshot.LogsDir(), "ManicTimeLocalStore.log"),
                    _appSettingsSnapshot.TempDir(),
                    maxLogSize, 1);
                // The start entry is not awaited, so Start does not wait for the log write.
                _localStoreLog.AddStartAsync();
            }

            // Both generators are reset before any events arrive, so a restart does not build on
            // state left from an earlier run.
            _commandGenerator.ResetState();
            _changeGenerator.InvalidateCache();

            // With enableStore false there is still a subscription, which keeps the
            // Start/StopAsync guard working, but events are discarded and flushes find an empty
            // queue.
            _eventTrackerSubscription = enableStore
                ? _eventTracker.Observe().Subscribe(EnqueueEvent)
                : _eventTracker.Observe().Subscribe();

            _eventTracker.Start();
        }

        public IObservable<TrackerEvent> ObserveReceivedEvents()
        {
            return _receivedEventSubject;
        }

        public IObservable<LocalStoreCommit> ObserveCommits()
        {
            return _commitSubject;
        }

        /// <summary>
        /// Commits any leftover batch first, then drains the queue in batches of 5000 until a batch
        /// comes back short or empty. The FlushStarted and FlushEnded log entries bracket the whole
        /// attempt, and errors are logged and rethrown.
        /// </summary>
        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalStoreTimelineWriter.Flush"))
            {
                try
                {
                    _localStoreLog?.AddAsync(LogEntryType.Info, new FlushStarted());

                    // The lock is requested with a 3-second timeout and the caller's token.
                    using (await _flushLock.LockAsync(TimeSpan.FromSeconds(3), cancellationToken)
                        .ConfigureAwait(false))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // A batch left over from a failed flush is resumed here; its recorded
                        // commands and finished timeline keys stop work from being repeated.
                        if (_uncommitedBatch != null)
                            await CommitBatchAsync(_uncommitedBatch, cancellationToken).ConfigureAwait(false);

                        // Example: with 12000 queued events the loop commits 5000, 5000 and then
                        // 2000, and the short third batch ends the loop. With exactly 10000
                        // events, a third pass finds nothing and returns.
                        var count = 5000;
                        while (true)
                        {
                            // Cleared at the top of every pass so a committed leftover batch is
                            // not kept as pending.
                            _uncommitedBatch = null;
                            cancellationToken.ThrowIfCancellationRequested();

                            // ToArray forces the lazy dequeue to run once, so each event is
                            // removed and held in exactly one batch.
                            var eventBatch = RemoveEventsFromUnprocessedQueue(count).ToArray();
                            if (eventBatch.Length == 0)
                            {
                                ApplicationLog.WriteInfo($"{nameof(LocalStoreTimelineWriter)}: no events to process.");
                                return;
                            }

                            _uncommitedBatch = new LocalStoreBatch(eventBatch);

                            _localStoreLog?.AddAsync(
                                LogEntryType.Info,
                                new EventBatchCreated(_uncommitedBatch.Events));

                            await CommitBatchAsync(_uncommitedBatch, cancellationToken).ConfigureAwait(false);
                            _uncommitedBatch = null;
                            if (eventBatch.Length < count)
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown unchanged; _uncommitedBatch keeps the
                    // failed batch for the next flush.
                    _localStoreLog?.AddAsync(LogEntryType.Error, ExceptionInfo.Create(ex));
                    throw;
                }
                finally
                {
                    _localStoreLog?.AddAsync(LogEntryType.Info, new FlushEnded());
                }
            }
        }


        private void EnqueueEvent(TrackerEvent @event)
        {
            // Queued before it is published, so a subscriber reacting to the event sees it already
            // waiting for the next flush.
            _unprocessedEvents.Enqueue(@event);
            _receivedEventSubject.OnNext(@event);
        }

        private async Task CommitBatchAsync(LocalStoreBatch batch, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalStoreTimelineWriter.CommitBatch"))
            {
                if (batch.Events.Length == 0)
                    return;

                // Commands are generated only once per batch, so a retried batch does not feed the
                // same events through the stateful command generator again.
                if (batch.CommandsByCommandType == null)
                {
                    batch.CommandsByCommandType = _commandGenerator.ProcessEvents(batch.Events);

                    if (_localStoreLog != null)
                        batch.CommandsByCommandType
                            .OrderBy(kv => kv.Key)
                            .Each(kv =>
                                _localStoreLog.AddAsync(
                                    LogEntryType.Info,
                                    new CommandBatchCreated(kv.Key, kv.Value)));
                }

                // Timelines stay locked until all of this batch's changes are committed and the
                // generator state is updated.
                using (var timelineLock = await _changeGenerator.LockAndGetTimelinesForUpdateAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    var timelineByTimelineKey = timelineLock.Timelines.ToDictionary(t => t.TimelineKey);

                    // ToArray takes a snapshot because the loop replaces dictionary entries, and
                    // changing a dictionary while enumerating its values would throw.
                    foreach (var timeline in timelineByTimelineKey.Values.ToArray())
                    {
                        if (await _timelineService.IsPrivateChangeLogRebaseRecommendedAsync(
                                timeline, cancellationToken).ConfigureAwait(false))
                        {
                            // The rebased timeline replaces the original under the same key, and
                            // all later change generation uses it.
                            timelineByTimelineKey[timeline.TimelineKey] = await _timelineService
                                .RebasePrivateChangeLogAsync(timeline, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    var changesByTimelineKey = new Dictionary<string, LocalStoreChangeGeneratorTimelineState>();

                    foreach (var kv in batch.CommandsByCommandType)
                    {
                        var timelineChanges = await _changeGenerator.CreateChangesByTimelineKeyAsync(
                            timelineByTimelineKey.Values.ToArray(),
                            kv.Key,
                            kv.Value,
                            cancellationToken).ConfigureAwait(false);

                        changesByTimelineKey.AddRange(timelineChanges.Select(
                            c => new KeyValuePair<string, LocalStoreChangeGeneratorTimelineState>(c.TimelineKey, c)));
                    }

                    // Any invalid timeline state aborts the batch before anything is committed,
                    // and the exception carries the events, commands and timelines as JSON.
                    if (timelineByTimelineKey.Values.Any(
                        t => !IsChangeGeneratorStateValid(
                                t,
                                changesByTimelineKey.GetValueOrDefault(t.TimelineKey))))
                    {
                        throw new InvalidOperationException(
                            "Local store change generator timeline state is invalid.\n"
                            + SerializeState(
                                timelineByTimelineKey.Values.ToArray(),
                                batch,
                                changesByTimelineKey));
                    }

                    // Timelines already committed in an earlier attempt at this same batch are
                    // skipped.
                    var timelineKeysToCommit = changesByTimelineKey.Keys
                        .Where(key => !batch.CommitedTimelineKeys.Contains(key)).ToArray();

                    foreach (var timelineKey in timelineKeysToCommit)
                    {
                        // Detects a commit that was interrupted after it had reached the store.
                        // When the recorded in-flight state is for this timeline and its last
                        // change id is already stored, the changes are not added again.
                        var resumeCommit = batch.CommitingChangeGeneratorTimelineState != null
                            && batch.CommitingChangeGeneratorTimelineState.TimelineKey == timelineKey
                            && await IsChangeCommitedAsync(
                                    timelineKey,
                                    batch.CommitingChangeGeneratorTimelineState.LastChangeIdAfterUpdate,
                                    cancellationToken)
                                .ConfigureAwait(false);

                        var timeline = timelineByTimelineKey[timelineKey];

                        if (!resumeCommit)
                        {
                            // The state is recorded before committing, so an exception during
                            // AddChangesAsync leaves a marker that the next attempt checks.
                            batch.CommitingChangeGeneratorTimelineState = changesByTimelineKey[timelineKey];
                            timeline = await CommitChangesAsync(
                                    timeline,
                                    batch.CommitingChangeGeneratorTimelineState.Changes,
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }

                        _localStoreLog?.AddAsync(
                            LogEntryType.Info,
                            new ChangeBatchCommited(batch.CommitingChangeGeneratorTimelineState));

                        // On a resumed commit, this passes the locked (possibly rebased) timeline,
                        // because no new timeline came back from the store.
                        _changeGenerator.CommitTimelineState(
                            timeline,
                            batch.CommitingChangeGeneratorTimelineState);

                        // The key is marked done before publishing, and the in-flight state is
                        // then cleared so the next timeline starts without a resume marker.
                        batch.CommitedTimelineKeys.Add(timelineKey);
                        _commitSubject.OnNext(CreateLocalStoreCommit(timeline, batch.CommitingChangeGeneratorTimelineState));
                        batch.CommitingChangeGeneratorTimelineState = null;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the tracker and drops the subscription before flushing, so no new events are
        /// queued during the final flush.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_eventTrackerSubscription == null)
                return Task.FromResult(true);

            _eventTracker.Stop();
            _eventTrackerSubscription.Dispose();
            _eventTrackerSubscription = null;

            var flushTask = FlushAsync(cancellationToken);

            if (_localStoreLog != null)
            {
                // The stop entry is written after the flush whether it succeeds or fails. Unwrap
                // returns the flush task itself, so the caller still sees the flush outcome.
                flushTask = flushTask.ContinueWith(prev => { _localStoreLog.AddStopAsync(); return prev; }, cancellationToken).Unwrap();
            }

            return flushTask;
        }

        public void Dispose()
        {
            try
            {
                // Waits at most 3 seconds. A faulted flush makes Wait throw, and that exception is
                // logged by the catch below.
                var stopped = StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(3));

                if (!stopped)
                    ApplicationLog.WriteError("Writer did not stop in time.");
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Builds the commit notification from the activity changes only. The keys of deleted
        /// activities become ended keys, and every other changed activity is reported with its
        /// latest values.
        /// </summary>
        private LocalStoreCommit CreateLocalStoreCommit(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
        {
            var timelineType = timeline.Schema.Type.Name;

            var endedActivityKeys = timelineState.Changes
                .Where(c => c.EntityType == Schema.EntityTypes.Activity
                    && c.ChangeType == ChangeType.Delete)
                .Select(c => new LocalStoreActivityKey(timelineType, c.EntityId))
                .ToArray();

            // Only each activity's last change counts. Example: activity 7 with Create then Update
            // gives one entry from the Update values, while activity 8 with Update then Delete
            // gives no entry here.
            var updatedActivities = timelineState.Changes
                .Where(c => c.EntityType == Schema.EntityTypes.Activity)
                .GroupBy(c => c.EntityId)
                .Select(g => g.Last())
                .Where(c => c.ChangeType != ChangeType.Delete)
                .Select(c => new
                {
                    ActivityId = c.EntityId,
                    TimeInterval = ActivityTimeInterval.Get(c.NewValues),
                    GroupKey = (string)timelineState.EntityKeyByEntityId[c.NewValues.GetValue<int>("groupId")],
                    DisplayName = c.NewValues.GetValueOrDefault<string>("name")
                })
                .Select(x => new LocalStoreActivity(
                    x.ActivityId,
                    timelineType,
                    x.GroupKey,
                    x.DisplayName,
                    x.TimeInterval.Start,
                    x.TimeInterval.End))
                .ToArray();

            return new LocalStoreCommit(timeline.TimelineKey, endedActivityKeys, updatedActivities);
        }

        /// <summary>
        /// A change counts as committed when the store returns it by its change id.
        /// </summary>
        private async Task<bool> IsChangeCommitedAsync(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken)
        {
            var chronology = await _timelineService
                .GetChangesAsync(
                    timelineKey,
                    new RandomSequence[] { changeId },
                    cancellationToken)
                .ConfigureAwait(false);

            return chronology.Changes.Any();
        }

        private async Task<Timeline> CommitChangesAsync(
            Timeline timeline,
            Change[] changes,
            CancellationToken cancellationToken)
        {
            // Device info is read by blocking on Result, and the environment is built once and
            // reused if the commit is retried.
            var environment = SystemEnvironment.CreateCurrent(
                SystemInfo.Current,
                _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).Result);

            // The lambda assigns the outer timeline variable, so the caller gets the timeline
            // returned by AddChangesAsync; property updates are recomputed on each attempt.
            await ExecuteTimelineServiceAsync(async ct =>
            {
                var propertyUpdates = _commitingPropertyUpdatesHandler?.CreatePropertyUpdates(timeline, changes);

                timeline = await _timelineService.AddChangesAsync(
                    timeline,
                    changes,
                    propertyUpdates,
                    environment,
                    isSystemEnvironmentHome: true,
                    cancellationToken: ct).ConfigureAwait(false);
            }, cancellationToken);

            return timeline;
        }

        /// <summary>
        /// Lazy and bounded: it dequeues one event per item requested and stops at count or when
        /// the queue is empty.
        /// </summary>
        private IEnumerable<TrackerEvent> RemoveEventsFromUnprocessedQueue(int count)
        {
            var removedCount = 0;
            TrackerEvent @event;

            while (removedCount < count && _unprocessedEvents.TryDequeue(out @event))
            {
                removedCount++;
                yield return @event;
            }
        }

        private Task ExecuteTimelineServiceAsync(
            Func<CancellationToken, Task> asyncAction,
            CancellationToken cancellationToken)
        {
            return DoExecuteTimelineService(asyncAction, cancellationToken);
        }

        /// <summary>
        /// Retries the action once, only after a DBConcurrencyException; other exceptions propagate
        /// at once.
        /// </summary>
        private async Task DoExecuteTimelineService(
            Func<CancellationToken, Task> asyncAction,
            CancellationToken cancellationToken)
        {
            try
            {
                await asyncAction(cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (DBConcurrencyException ex)
            {
                ApplicationLog.WriteError(ex);
            }

            // if failed second time, then second exception flows to upper layer
            await asyncAction(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Valid when every Create change has an entity id strictly above both the timeline's
        /// EntityId and all earlier creates. Example: with EntityId 10, creates 11 then 12 pass,
        /// while 11 then 11, or a create of 9, fail. A missing state counts as valid.
        /// </summary>
        private bool IsChangeGeneratorStateValid(Timeline timeline, LocalStoreChangeGeneratorTimelineState changeGeneratorState)
        {
            if (changeGeneratorState == null)
                return true;

            var entityId = timeline.EntityId;

            foreach (var change in changeGeneratorState.Changes)
            {
                if (change.ChangeType == ChangeType.Create)
                {
                    if (change.EntityId <= entityId)
                        return false;
                    entityId = change.EntityId;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds each event's and command's runtime type name next to its value, so the JSON in the
        /// error message shows which concrete types were involved.
        /// </summary>
        private string SerializeState(
            Timeline[] timelines,
            LocalStoreBatch batch,
            Dictionary<string, LocalStoreChangeGeneratorTimelineState> changeGeneratorTimelineStatesByTimelineKey)
        {
            var state = new
            {
                Events = batch.Events
                    .Select(e => new { TypeName = e.GetType().Name, @event = e })
                    .ToArray(),
                CommandsByCommandType = batch.CommandsByCommandType
                    .Select(kv => new
                    {
                        kv.Key,
                        Value = kv.Value.Select(
                                c => new { TypeName = c.GetType().Name, Value = c })
                            .ToArray()
                    }).ToArray(),
                Timelines = timelines
                    .Select(t => new
                    {
                        t.TimelineKey,
                        TimelineType = t.Schema.Type.Name,
                        t.EntityId,
                        LastChangeId = t.GetLastChangeId()?.Format(),
                        Changes = changeGeneratorTimelineStatesByTimelineKey.GetValueOrDefault(t.TimelineKey)?.Changes
                    })
                    .ToArray()
            };

            return JsonConvert.SerializeObject(state, JsonSettings.Default);
        }
    }
}
