/*
 * Keeps each timeline's changes in a public change log, an optional private change log that makes
 * the timeline a replica, and a list of undo change logs left behind by rebases. Mutating methods
 * build an updated immutable Timeline value, save it through SaveTimelineAsync, which holds the
 * timeline constraint lock around the database write, and then push a before/after
 * TimelineSavedEvent to subscribers. Reads combine the logs into one stream: a reader in an undo
 * log first gets generated undo changes, then public changes up to the private base, then private
 * changes. Rebasing merges the current private state onto the latest public state using change log
 * indexes, and garbage collection removes subscriptions, environments and change logs that no
 * timeline references.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Timeline = Shared.Storage.Timelines.Timeline;
using Finkit.ManicTime.Shared.DeviceInformation;

namespace Shared.Storage.Timelines
{
    public class TimelineService : ITimelineService
    {
        /// <summary>
        /// Shared zero-length default that GetReferencedEntities passes to GetArrayOrDefault, so a
        /// reference field with no ids adds nothing to the result without allocating a new array
        /// per call.
        /// </summary>
        private static readonly int[] EmptyInt32Array = new int[0];

        /// <summary>
        /// Source of ObserveTimelineSaves. OnNext is called directly after each successful save or
        /// delete, so subscribers run synchronously inside the saving call before that method
        /// returns, and an exception thrown by a subscriber surfaces from the save method even
        /// though the data is already stored.
        /// </summary>
        private readonly Subject<TimelineSavedEvent> _timelineChangesSavedEventSubject = new Subject<TimelineSavedEvent>();
        private readonly ITimelineDatabase _timelineDatabase;
        private readonly ITimelineIndexService _timelineIndexService;
        private readonly IChangeLogEntityChangeByEntityIdIndexReader _changeLogEntityChangeByEntityIdIndex;
        private readonly IChangeLogEntityChangeByEntityTypeAndIdIndexReader _changeLogEntityChangeByEntityTypeAndIdIndex;
        private readonly IChangeLogEntityReferenceCountIndexReader _changeLogEntityReferenceCountIndex;
        private readonly IChangeLogEntityKeyIndexReader _changeLogEntityKeyIndex;
        /// <summary>
        /// Taken only by CreateTimelineAsync, CopyTimelineAsync and DeleteTimelineAsync, the
        /// methods that write a timeline history entry; other updates are serialized only by the
        /// lock that SaveTimelineAsync takes from the constraint service.
        /// </summary>
        private readonly AsyncLock _timelineHistoryLock = new AsyncLock();
        private readonly IEntityValuesMergeStrategy _mergeStrategy;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly ChangeLogIndexUpdateScheduler _changeLogIndexUpdateScheduler;
        private readonly TimelineConstraintService _timelineConstraintService;
        /// <summary>
        /// Random source for CreateChangeLogKey, which names new change logs and also new
        /// subscriptions; this one instance is shared by all calls on the service.
        /// </summary>
        private readonly RNGCryptoServiceProvider _randomKeyGenerator = new RNGCryptoServiceProvider();
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TimelineService(ITimelineDatabase timelineDatabase, ITimelineIndexService timelineIndexService, IChangeLogEntityChangeByEntityIdIndexReader changeLogEntityChangeByEntityIdIndex, IChangeLogEntityChangeByEntityTypeAndIdIndexReader changeLogEntityChangeByEntityTypeAndIdIndex, IChangeLogEntityReferenceCountIndexReader changeLogEntityReferenceCountIndex, IChangeLogEntityKeyIndexReader changeLogEntityKeyIndex, IEntityValuesMergeStrategy mergeStrategy, TimelineEnvironmentDatabase timelineEnvironmentDatabase, ChangeLogIndexUpdateScheduler changeLogIndexUpdateScheduler, TimelineConstraintService timelineConstraintService, IDeviceInfoReader deviceInfoReader)
        {
            _timelineDatabase = timelineDatabase;
            _timelineIndexService = timelineIndexService;
            _changeLogEntityChangeByEntityIdIndex = changeLogEntityChangeByEntityIdIndex;
            _changeLogEntityChangeByEntityTypeAndIdIndex = changeLogEntityChangeByEntityTypeAndIdIndex;
            _changeLogEntityReferenceCountIndex = changeLogEntityReferenceCountIndex;
            _changeLogEntityKeyIndex = changeLogEntityKeyIndex;
            _mergeStrategy = mergeStrategy;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _changeLogIndexUpdateScheduler = changeLogIndexUpdateScheduler;
            _timelineConstraintService = timelineConstraintService;
            _deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// Exposes the subject only as an observable, so callers can subscribe but not publish.
        /// Each event carries the timeline before and after the operation, with null as the
        /// previous state on create or copy and null as the new state on delete.
        /// </summary>
        public IObservable<TimelineSavedEvent> ObserveTimelineSaves()
        {
            return _timelineChangesSavedEventSubject;
        }

        /// <summary>
        /// Creates and saves a new timeline under the history lock. A new GUID string becomes the
        /// initial timestamp, which ChangeTimelineToMasterAsync and ChangeTimelineToReplicaAsync
        /// later compare for optimistic concurrency. Initial changes, if any, go through the same
        /// AddChanges path as later updates, and both the home and the creating environments are
        /// registered before the save.
        /// </summary>
        public async Task<Timeline> CreateTimelineAsync(CreateTimeline create, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.CreateTimeline"))
            {
                using (await _timelineHistoryLock.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    var publicChangeLog = ChangeLog.CreateEmpty(CreateChangeLogKey());
                    var timestamp = Guid.NewGuid().ToString();

                    Timeline timeline;

                    // A timeline with an explicit update protocol, or one created without a
                    // private log, starts as master with only a public log; only protocol-less
                    // timelines that ask for a private log start as replica. For example,
                    // UpdateProtocol Activities with CreatePrivateChangeLog true still yields a
                    // master.
                    if (create.UpdateProtocol.HasValue || !create.CreatePrivateChangeLog)
                    {
                        timeline = Timeline.CreateMaster(create.TimelineKey, timestamp, create.SingleInstanceKey, create.HomeEnvironment.EnvironmentId, create.OwnerId, create.Name, create.Schema, publicChangeLog, create.UpdateProtocol, create.CreatedFromEnvironment, null);
                    }
                    else
                    {
                        // The replica gets its own empty private log under a separate random key;
                        // local changes added later go there, not to the public log.
                        var privateChangeLog = ChangeLog.CreateEmpty(CreateChangeLogKey());
                        timeline = Timeline.CreateReplica(create.TimelineKey, timestamp, create.HomeEnvironment.EnvironmentId, create.OwnerId, create.Name, create.Schema, publicChangeLog, privateChangeLog, create.CreatedFromEnvironment, null);
                    }

                    // Set on every create, so a null DeviceUpdateState in the request is stored as
                    // null.
                    timeline = timeline.SetDeviceUpdateState(create.DeviceUpdateState);

                    Dictionary<string, Change[]> changesToAddByChangeLogKey = null;
                    EntitySourceMapEntry[] entitySourceMapCreates = null;
                    EntitySourceMapEntry[] entitySourceMapUpdates = null;

                    if (create.Changes != null)
                    {
                        // Changes are sorted by sequence before being appended, so a request that
                        // lists them out of order still produces a log in sequence order; the same
                        // sorted array is what gets saved.
                        var changeArray = create.Changes.OrderBy(c => c.ChangeId.Sequence).ToArray();
                        timeline = AddChanges(
                            timeline,
                            changeArray,
                            create.SourceIdMap,
                            out changesToAddByChangeLogKey,
                            out entitySourceMapCreates,
                            out entitySourceMapUpdates);
                    }

                    // Properties are applied only when at least one is given; null or an empty
                    // array leaves the timeline as created.
                    if (create.Properties?.Length > 0)
                    {
                        timeline = timeline.SetProperties(create.Properties);
                    }

                    await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(create.HomeEnvironment, cancellationToken, true).ConfigureAwait(false);

                    // The creating environment is written separately only when it differs from the
                    // home one, so a timeline created at home registers that environment once.
                    if (create.HomeEnvironment.EnvironmentId != create.CreatedFromEnvironment.EnvironmentId)
                    {
                        await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(create.CreatedFromEnvironment, cancellationToken, true).ConfigureAwait(false);
                    }

                    // The history record stores the owner id and names the creating environment as
                    // the source of the event.
                    var timelineHistoryEntry = new TimelineHistoryEntry(0, timeline.TimelineKey, timeline.PublishKey, "TimelineCreated", new ExpandoObject().AddOrUpdate("ownerId", timeline.OwnerId), create.CreatedFromEnvironment, DateTime.MinValue);

                    // The null previous timeline is what the constraint check receives for a
                    // create; the stored timeline returned by the save, not the local value, is
                    // what gets published and returned.
                    timeline = await SaveTimelineAsync(null, timeline, changesToAddByChangeLogKey, timelineHistoryEntry, cancellationToken, entitySourceMapCreates, entitySourceMapUpdates, true).ConfigureAwait(false);
                    _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(null, timeline));
                    return timeline;
                }
            }
        }

        /// <summary>
        /// Copies a timeline by giving it new change logs that start from the source logs, then
        /// letting the database fill them from the source logs' data. Master or replica follows the
        /// source: a private log is copied only when the source has one. Unlike the other writers
        /// it bypasses SaveTimelineAsync, so no constraint check is made, and the source's undo
        /// logs are not carried over.
        /// </summary>
        public async Task<Timeline> CopyTimelineAsync(Timeline sourceTimeline, string timelineKey, SystemEnvironment homeEnvironment, TimelineProperty[] properties, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.CopyTimeline"))
            {
                // Only timelines with the Changes protocol or no protocol can be copied; an
                // Activities timeline, which keeps entity source id maps, is rejected before the
                // lock is taken.
                if (!sourceTimeline.UpdateProtocol.IsAnyOf(null, TimelineUpdateProtocol.Changes))
                {
                    throw new ArgumentException("Timeline update protocol must be 'Changes' or null.");
                }

                using (await _timelineHistoryLock.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    var publicChangeLog = ChangeLog.CreateFrom(sourceTimeline.PublicChangeLog, CreateChangeLogKey());
                    var timestamp = Guid.NewGuid().ToString();

                    // Maps each new change log key to the key it is copied from;
                    // CreateTimelineFromExistingChangeLogsAsync receives this map, and the private
                    // pair is added only for replicas.
                    var sourceChangeLogKeys = new Dictionary<string, string> { [publicChangeLog.ChangeLogKey] = sourceTimeline.PublicChangeLogKey };

                    Timeline timeline;

                    if (sourceTimeline.PrivateChangeLog == null)
                    {
                        timeline = Timeline.CreateMaster(timelineKey, timestamp, null, homeEnvironment.EnvironmentId, sourceTimeline.OwnerId, sourceTimeline.Name, sourceTimeline.Schema, publicChangeLog, sourceTimeline.UpdateProtocol, homeEnvironment, properties);
                    }
                    else
                    {
                        var privateChangeLog = ChangeLog.CreateFrom(sourceTimeline.PrivateChangeLog, CreateChangeLogKey());
                        timeline = Timeline.CreateReplica(timelineKey, timestamp, homeEnvironment.EnvironmentId, sourceTimeline.OwnerId, sourceTimeline.Name, sourceTimeline.Schema, publicChangeLog, privateChangeLog, homeEnvironment, properties);
                        sourceChangeLogKeys.Add(privateChangeLog.ChangeLogKey, sourceTimeline.PrivateChangeLogKey);
                    }

                    await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(homeEnvironment, cancellationToken, true).ConfigureAwait(false);

                    // The history entry records the source timeline key as well as the owner,
                    // linking the copy to its origin.
                    var timelineHistoryEntry = new TimelineHistoryEntry(0, timeline.TimelineKey, timeline.PublishKey, "TimelineCreated", new ExpandoObject().AddOrUpdate("ownerId", timeline.OwnerId).AddOrUpdate("sourceTimelineKey", sourceTimeline.TimelineKey), homeEnvironment, DateTime.MinValue);

                    timeline = await _timelineDatabase.CreateTimelineFromExistingChangeLogsAsync(timeline, timelineHistoryEntry, sourceChangeLogKeys, cancellationToken).ConfigureAwait(false);
                    _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(null, timeline));
                    return timeline;
                }
            }
        }

        /// <summary>
        /// Turns a replica into a master by folding its private log into the public one. The
        /// caller's timestamp must match the stored one or a DBConcurrencyException is thrown, so a
        /// caller acting on a stale read cannot convert a timeline that changed meanwhile. A
        /// timeline that is already master is returned as is, without a save or event.
        /// </summary>
        public async Task<Timeline> ChangeTimelineToMasterAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.ChangeTimelineToMaster"))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                if (!Equals(timestamp, timeline.Timestamp))
                {
                    throw new DBConcurrencyException("Invalid timestamp for timeline '" + timeline.TimelineKey + "'. Expected '" + timestamp.Format() + "', but was '" + timeline.Timestamp.Format() + "'");
                }

                if (timeline.PrivateChangeLog == null)
                {
                    // Still master
                    return timeline;
                }

                var updatedTimeline = timeline;

                // Private changes based on an older public tip are first rebased onto the current
                // one; RebasePrivateChangeLogAsync saves and publishes that step itself, so the
                // following steps start from the rebased timeline.
                if (timeline.PrivateChangeLog.CommitedRange != null)
                {
                    if (!Equals(timeline.PrivateChangeLog.ContinuesFrom, timeline.PublicChangeLog.CommitedRange?.To))
                    {
                        timeline = await RebasePrivateChangeLogAsync(timeline, cancellationToken).ConfigureAwait(false);
                        updatedTimeline = timeline;
                    }
                }

                // Three outcomes: an empty private log is simply dropped; with an empty public log
                // the private log object becomes the public log; otherwise private changes are
                // copied into the public log in batches.
                if (updatedTimeline.PrivateChangeLog.CommitedRange == null)
                {
                    updatedTimeline = updatedTimeline.SetPrivateChangeLog(null);
                }
                else if (updatedTimeline.PublicChangeLog.CommitedRange == null)
                {
                    // The change log keeps its key when it moves, so its stored changes become the
                    // public log's changes without any copy.
                    updatedTimeline = updatedTimeline.SetPublicChangeLog(updatedTimeline.PrivateChangeLog).SetPrivateChangeLog(null);
                }
                else
                {
                    // MovePrivateChangesToPublicChangeLogAsync saves and publishes each batch and
                    // leaves the private range empty; the save below only removes the emptied
                    // private log, with the already saved timeline as the previous state.
                    timeline = await MovePrivateChangesToPublicChangeLogAsync(timeline, cancellationToken).ConfigureAwait(false);
                    updatedTimeline = timeline.SetPrivateChangeLog(null);
                }

                updatedTimeline = await SaveTimelineAsync(timeline, updatedTimeline, null, null, cancellationToken, null, null, true).ConfigureAwait(false);
                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, updatedTimeline));
                return updatedTimeline;
            }
        }

        /// <summary>
        /// Turns a master into a replica by attaching a new, empty private log. The timestamp check
        /// works as in ChangeTimelineToMasterAsync, and a timeline that already has a private log
        /// is rejected. The first changes added afterwards continue from the public tip, because
        /// AddChanges sets the base of a private log that is still fresh.
        /// </summary>
        public async Task<Timeline> ChangeTimelineToReplicaAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.ChangeTimelineToReplica"))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                if (!Equals(timestamp, timeline.Timestamp))
                {
                    throw new DBConcurrencyException("Invalid timestamp for timeline '" + timeline.TimelineKey + "'. Expected '" + timestamp.Format() + "', but was '" + timeline.Timestamp.Format() + "'");
                }

                if (timeline.PrivateChangeLog != null)
                {
                    throw new InvalidOperationException("Timeline '" + timeline.TimelineKey + "' is already replica.");
                }

                var updatedTimeline = timeline.SetPrivateChangeLog(ChangeLog.CreateEmpty(CreateChangeLogKey()));
                updatedTimeline = await SaveTimelineAsync(timeline, updatedTimeline, null, null, cancellationToken, null, null, true).ConfigureAwait(false);
                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, updatedTimeline));
                return updatedTimeline;
            }
        }

        /// <summary>
        /// Deletes a timeline under the history lock and records the reason. The stored timeline is
        /// reread inside the lock and its timestamp is what the database delete receives, so the
        /// delete acts on the latest stored version. The event carries the deleted timeline as
        /// previous state and null as the new one.
        /// </summary>
        public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.DeleteTimeline"))
            {
                using (await _timelineHistoryLock.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                    AssertTimelineExists(timelineKey, timeline);

                    // The environment that asks for the delete is registered before the history
                    // entry that names it is written.
                    await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(environment, cancellationToken, false).ConfigureAwait(false);

                    var timelineHistoryEntry = new TimelineHistoryEntry(0, timeline.TimelineKey, timeline.PublishKey, "TimelineDeleted", new ExpandoObject().AddOrUpdate("ownerId", timeline.OwnerId).AddOrUpdate("reason", reason), environment, DateTime.MinValue);

                    await _timelineDatabase.DeleteTimelineAsync(timeline.TimelineKey, timeline.Timestamp, timelineHistoryEntry, cancellationToken).ConfigureAwait(false);
                    _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, null));
                }
            }
        }

        /// <summary>
        /// Non-legacy entry point: it passes no device update state and no source id map, so the
        /// private overload rejects it for Activities timelines.
        /// </summary>
        public Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, SystemEnvironment environment, bool isSystemEnvironmentHome, CancellationToken cancellationToken)
        {
            return AddChangesAsync(timeline, changes, propertyUpdates, null, null, environment, isSystemEnvironmentHome, cancellationToken);
        }

        /// <summary>
        /// Legacy entry point for Activities timelines. Both extra arguments are required here, and
        /// the environment is always treated as home, so the timeline's home environment id follows
        /// the caller.
        /// </summary>
        public async Task<Timeline> AddLegacyTimelineChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, DeviceUpdateState deviceUpdateState, IDictionary<int, string> sourceIdMap, SystemEnvironment environment, CancellationToken cancellationToken)
        {
            using (Profiler.Task("AddLegacyTimelineChangesAsync"))
            {
                if (deviceUpdateState == null)
                {
                    throw new ArgumentNullException(nameof(deviceUpdateState));
                }

                if (sourceIdMap == null)
                {
                    throw new ArgumentNullException(nameof(sourceIdMap));
                }

                return await AddChangesAsync(timeline, changes, propertyUpdates, deviceUpdateState, sourceIdMap, environment, true, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared path for adding local changes. It validates the protocol rules, appends the
        /// sorted changes through AddChanges, registers the environment, stamps the last update and
        /// device state, applies property updates, saves, and publishes an event listing the added
        /// changes.
        /// </summary>
        private async Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, DeviceUpdateState deviceUpdateState, IDictionary<int, string> sourceIdMap, SystemEnvironment environment, bool isEnvironmentHome, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.AddChanges"))
            {
                if (timeline == null)
                {
                    throw new ArgumentNullException(nameof(timeline));
                }

                // Device update state and source id map are both required when UpdateProtocol is
                // Activities and both forbidden otherwise; these four checks enforce that pairing
                // in each direction.
                if (deviceUpdateState != null && timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
                {
                    throw new ArgumentException("Timeline " + timeline.Schema.Type.Name + " (" + timeline.TimelineKey + ") is not legacy.", nameof(deviceUpdateState));
                }

                if (sourceIdMap != null && timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
                {
                    throw new ArgumentException("Timeline " + timeline.Schema.Type.Name + " (" + timeline.TimelineKey + ") is not legacy.", nameof(sourceIdMap));
                }

                if (deviceUpdateState == null && timeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
                {
                    throw new ArgumentException("Timeline " + timeline.Schema.Type.Name + " (" + timeline.TimelineKey + ") must have device update state.", nameof(deviceUpdateState));
                }

                if (sourceIdMap == null && timeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
                {
                    throw new ArgumentException("Timeline " + timeline.Schema.Type.Name + " (" + timeline.TimelineKey + ") must have source id map.", nameof(sourceIdMap));
                }

                var timelineBeforeSave = timeline;
                // Sorted by sequence before AddChanges; the same sorted array later goes into the
                // saved event.
                var changeArray = changes.OrderBy(c => c.ChangeId.Sequence).ToArray();

                var updatedTimeline = AddChanges(
                    timeline,
                    changeArray,
                    sourceIdMap,
                    out Dictionary<string, Change[]> changesToAddByChangeLogKey,
                    out EntitySourceMapEntry[] entitySourceMapCreates,
                    out EntitySourceMapEntry[] entitySourceMapUpdates);

                await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(environment, cancellationToken, false).ConfigureAwait(false);

                // Only a home environment with a known id moves the timeline's home, and an
                // unchanged id leaves the timeline value untouched.
                if (isEnvironmentHome)
                {
                    if (environment?.EnvironmentId != null && updatedTimeline.EnvironmentId != environment.EnvironmentId)
                    {
                        updatedTimeline = updatedTimeline.SetEnvironmentId(environment.EnvironmentId);
                    }
                }

                updatedTimeline = updatedTimeline.SetLastUpdate(TimelineLastUpdate.CreateNow(environment));
                // Always set, so for non-Activities timelines the stored device update state is
                // overwritten with null.
                updatedTimeline = updatedTimeline.SetDeviceUpdateState(deviceUpdateState);
                updatedTimeline = ApplyPropertyUpdates(updatedTimeline, propertyUpdates);

                updatedTimeline = await SaveTimelineAsync(timeline, updatedTimeline, changesToAddByChangeLogKey, null, cancellationToken, entitySourceMapCreates, entitySourceMapUpdates, true).ConfigureAwait(false);
                // The last change id is read from the timeline before the save, so it names the
                // change the new batch follows; it is null when the batch is empty.
                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timelineBeforeSave, updatedTimeline, changeArray, changeArray.Any() ? timeline.GetLastChangeId() : null));
                return updatedTimeline;
            }
        }

        /// <summary>
        /// Reduces a batch to one source map entry per entity, holding its source id from
        /// sourceIdMap and the sequence of its last change in the batch. An entity created in the
        /// batch stays in creates even when later updated or deleted in it; an entity only updated
        /// or deleted goes to updates. For example Create 5 (seq 10), Update 5 (seq 11), Update 7
        /// (seq 12) yields creates [5 at 11] and updates [7 at 12]. A second Create for one entity
        /// makes Dictionary.Add throw, and an entity missing from sourceIdMap throws
        /// KeyNotFoundException.
        /// </summary>
        private void CreateEntitySourceMapCreatesAndUpdates(Change[] changeArray, IDictionary<int, string> sourceIdMap, out EntitySourceMapEntry[] creates, out EntitySourceMapEntry[] updates)
        {
            var createsByEntityId = new Dictionary<int, EntitySourceMapEntry>();
            var updatesByEntityId = new Dictionary<int, EntitySourceMapEntry>();

            foreach (var change in changeArray)
            {
                var map = new EntitySourceMapEntry(EntitySourceIdMapEntityTypes.GetEntityTypeId(change.EntityType), sourceIdMap[change.EntityId], change.EntityId, change.ChangeId.Sequence);

                switch (change.ChangeType)
                {
                    case ChangeType.Create:
                        createsByEntityId.Add(change.EntityId, map);
                        break;

                    case ChangeType.Update:
                    case ChangeType.Delete:
                        if (createsByEntityId.ContainsKey(change.EntityId))
                        {
                            createsByEntityId[change.EntityId] = map;
                        }
                        else
                        {
                            updatesByEntityId[change.EntityId] = map;
                        }

                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(change.ChangeType), change.ChangeType, "Invalid change type.");
                }
            }

            // Both lists are sorted by entity type id, then by source id, so the order handed to
            // the database does not depend on the order of the changes.
            creates = createsByEntityId.Values.OrderBy(v => v.EntityTypeId).ThenBy(v => v.EntitySourceId).ToArray();
            updates = updatesByEntityId.Values.OrderBy(v => v.EntityTypeId).ThenBy(v => v.EntitySourceId).ToArray();
        }

        /// <summary>
        /// Appends changes that are already public to the public log and removes the matching head
        /// of the private log, so a replica's own changes that became public are not kept twice.
        /// The public lock key is checked first, and the log ends up locked by the given key, or
        /// unlocked when the key is null. An empty change list throws before any other check.
        /// </summary>
        public async Task<Timeline> ImportPublicChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.ImportPublicChanges"))
            {
                var changeArray = changes.OrderBy(c => c.ChangeId.Sequence).ToArray();

                if (changeArray.Length == 0)
                {
                    throw new InvalidOperationException("No changes");
                }

                if (timeline == null)
                {
                    throw new ArgumentNullException(nameof(timeline));
                }

                var timelineBeforeSave = timeline;

                AssertPublicChangeLogLockKey(timeline, publicChangeLogLockKey);
                timeline = timeline.SetPublicChangeLog(timeline.PublicChangeLog.AddChanges(changeArray, null, 0));
                timeline = timeline.SetPublicChangeLog(publicChangeLogLockKey == null ? timeline.PublicChangeLog.UnlockChangeLog() : timeline.PublicChangeLog.LockChangeLog(publicChangeLogLockKey));

                // Runs after the public log gained the changes: it trims private changes whose ids
                // equal the imported ones, which decides what the event below reports as new.
                timeline = await RemoveChangesFromPrivateChangeLogAsync(timeline, changeArray, cancellationToken).ConfigureAwait(false);

                // Only the public log's new changes are written as changes; the private log's new
                // range travels inside the updated timeline itself.
                var changesToAddByChangeLogKey = new Dictionary<string, Change[]> { [timeline.PublicChangeLogKey] = changeArray };

                timeline = ApplyPropertyUpdates(timeline, propertyUpdates);

                var updatedTimeline = await SaveTimelineAsync(timelineBeforeSave, timeline, changesToAddByChangeLogKey, null, cancellationToken, null, null, true).ConfigureAwait(false);

                Change[] publicNewChanges;
                RandomSequence privateLastChangeLogChangeId;

                // The event lists only the changes readers have not yet seen through this
                // timeline, together with the change id those follow.
                if (updatedTimeline.PrivateChangeLog?.CommitedRange != null)
                {
                    // Nothing should change in this case, since rebase occurred
                    publicNewChanges = Array.Empty<Change>();
                    privateLastChangeLogChangeId = null;
                }

                else if (timelineBeforeSave.PrivateChangeLog?.CommitedRange == null)
                {
                    // The timeline had no private changes, so every imported change is new to
                    // readers, and they follow the public tip as it was before the import.
                    publicNewChanges = changeArray;
                    privateLastChangeLogChangeId = timelineBeforeSave.PublicChangeLog.CommitedRange?.To;
                }

                else
                {
                    // The import emptied the private log: changes up to the old private tip were
                    // already visible through the private log, so only later ones are new. For
                    // example, private 101 to 105 and import 101 to 108 report 106 to 108 after
                    // change 105, and nothing when the import stops at 105.
                    publicNewChanges = changeArray.SkipWhile(c => c.ChangeId.Sequence <= timelineBeforeSave.PrivateChangeLog.CommitedRange.To.Sequence).ToArray();
                    privateLastChangeLogChangeId = publicNewChanges.Any() ? timelineBeforeSave.PrivateChangeLog.CommitedRange.To : null;
                }

                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timelineBeforeSave, updatedTimeline, publicNewChanges, privateLastChangeLogChangeId));
                return updatedTimeline;
            }
        }

        /// <summary>
        /// Returns true only when there is something to rebase and the public entity key index has
        /// already indexed past the private base. For example, a private log based on public change
        /// 50 with the index at 60 returns true; with the index at 50, or no index at all, it
        /// returns false. A null private base counts as sequence 0.
        /// </summary>
        public async Task<bool> IsPrivateChangeLogRebaseRecommendedAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.IsPrivateChangeLogRebaseRecommended"))
            {
                if (timeline == null)
                {
                    throw new ArgumentNullException(nameof(timeline));
                }

                if (timeline.PublicChangeLog.CommitedRange == null || timeline.PrivateChangeLog?.CommitedRange == null || Equals(timeline.PrivateChangeLog.ContinuesFrom, timeline.PublicChangeLog.CommitedRange.To))
                {
                    return false;
                }

                var index = await _timelineIndexService.GetIndexAsync(timeline.PublicChangeLogKey, ChangeLogEntityKeyIndex.Name, cancellationToken).ConfigureAwait(false);
                return index != null && index.LastIndexedChangeId.Sequence > (timeline.PrivateChangeLog.ContinuesFrom?.Sequence ?? 0);
            }
        }

        /// <summary>
        /// Replays the current state of each private entity on top of the latest public state and
        /// replaces the private log with the result. The indexes of both logs must reach their tips
        /// within the wait timeout or the rebase throws. Entity types go in dependency order, so
        /// referenced entities are merged and their new ids mapped in entityIdMap before entities
        /// that refer to them. The old private log is kept as an undo log so readers positioned in
        /// it can still be moved forward.
        /// </summary>
        public async Task<Timeline> RebasePrivateChangeLogAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.PrepareAndGetPrivateChanges"))
            {
                if (timeline == null)
                {
                    throw new ArgumentNullException(nameof(timeline));
                }

                if (timeline.PrivateChangeLog == null)
                {
                    throw new InvalidOperationException("Cannot prepare private changes on timeline master.");
                }

                // Nothing to do when either log is empty or the private log already continues from
                // the public tip; the timeline is returned without a save.
                if (timeline.PrivateChangeLog.CommitedRange == null || timeline.PublicChangeLog.CommitedRange == null || Equals(timeline.PrivateChangeLog.ContinuesFrom, timeline.PublicChangeLog.CommitedRange?.To))
                {
                    return timeline;
                }

                // The timeline is reread only to confirm it still exists; the caller's copy is
                // what the rebase works from and what the final save compares against.
                if (await GetTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false) == null)
                {
                    throw new TimelineNotFoundException(timeline.TimelineKey);
                }

                if (!await UpdatePublicChangeLogIndexesForMergeAsync(timeline, cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidOperationException("Public change log indexes not up-to-date");
                }

                if (!await UpdatePrivateChangeLogIndexesForMergeAsync(timeline, cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidOperationException("Private change log indexes not up-to-date");
                }

                var mergeChangeLog = ChangeLog.CreateEmpty(CreateChangeLogKey());

                // New changes are numbered after the public tip and new entity ids start after the
                // public log's entity id, so merged changes cannot collide with public ones.
                var maxChangeId = timeline.PublicChangeLog.CommitedRange.To;
                var maxEntityId = timeline.PublicChangeLog.EntityId;
                var entityIdMap = new Dictionary<int, int>();

                foreach (var entityType in timeline.Schema.EntityTypesSortedByDependencies)
                {
                    var fromEntityId = 0;

                    while (true)
                    {
                        // Once the merge log has changes, its entity-by-id index must cover them
                        // before the next page, because MergeWithPublicChangesAsync checks
                        // references against the merge log through that index.
                        if (mergeChangeLog.CommitedRange != null)
                        {
                            if (!await UpdateMergeChangeLogIndexesAsync(timeline, mergeChangeLog, cancellationToken).ConfigureAwait(false))
                            {
                                throw new InvalidOperationException("Merge change log indexes not up-to-date");
                            }
                        }

                        // Pages of up to 1000 entities of this type starting at fromEntityId; each
                        // item is an entity's current private change paired with its base state.
                        var privateChangesWithIsNew = await GetCurrentChangesAsync(timeline.PrivateChangeLogKey, entityType.Name, fromEntityId, 1000, cancellationToken).ConfigureAwait(false);

                        if (privateChangesWithIsNew.Length == 0)
                        {
                            break;
                        }

                        var mergedChanges = await MergeWithPublicChangesAsync(timeline, mergeChangeLog.ChangeLogKey, privateChangesWithIsNew, entityIdMap, maxChangeId, maxEntityId, cancellationToken).ConfigureAwait(false);

                        if (mergedChanges.Length != 0)
                        {
                            // The first append bases the merge log on the public tip and seeds its
                            // entity id from the public log; later appends keep that base, since
                            // ContinuesFrom is then set.
                            mergeChangeLog = mergeChangeLog.AddChanges(mergedChanges, mergeChangeLog.ContinuesFrom ?? timeline.PublicChangeLog.CommitedRange.To, timeline.PublicChangeLog.EntityId);
                            // Saved directly rather than through SaveTimelineAsync, as the log is
                            // not yet part of the timeline; its changes are stored before the
                            // index wait of the next page.
                            mergeChangeLog = await _timelineDatabase.SaveChangeLogAsync(mergeChangeLog, mergedChanges, cancellationToken).ConfigureAwait(false);

                            // Advanced from the saved log, since MergeWithPublicChangesAsync
                            // receives these values by value and its own increments are lost when
                            // it returns.
                            maxChangeId = mergeChangeLog.CommitedRange.To;
                            maxEntityId = Math.Max(maxEntityId, mergedChanges.Max(c => c.EntityId));
                        }

                        // The next page starts after the highest entity id of this page, so pages
                        // never overlap; the loop for a type ends when a page comes back empty.
                        fromEntityId = privateChangesWithIsNew.Max(c => c.Item1.EntityId) + 1;
                    }
                }

                // The replaced private log is appended to the undo logs, where
                // DoGetNewChangesAsync serves readers positioned in it undo changes;
                // DeleteUnusedChangeLogsAsync later removes it once no subscription points into
                // it.
                var updatedTimeline = timeline.SetUndoChangeLogs(timeline.UndoChangeLogs.AppendItem(timeline.PrivateChangeLog)).SetPrivateChangeLog(mergeChangeLog);
                var updatedTimelineAfterSave = await SaveTimelineAsync(timeline, updatedTimeline, null, null, cancellationToken, null, null, true).ConfigureAwait(false);

                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, updatedTimelineAfterSave));

                return updatedTimelineAfterSave;
            }
        }

        /// <summary>
        /// Returns public changes after afterChangeId up to the public tip, at most maxChangeCount
        /// of them, ignoring private and undo logs. A reader at the tip, or with no position on an
        /// empty log, gets an empty result; a position the public log does not contain raises
        /// DBConcurrencyException.
        /// </summary>
        public async Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetNewPublicChangesAsync"))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                // Either the reader is already at the public tip, or the public log is empty and
                // the reader has no position.
                if (timeline.PublicChangeLog.CommitedRange != null && timeline.PublicChangeLog.CommitedRange.To.Equals(afterChangeId) || timeline.PublicChangeLog.CommitedRange == null && afterChangeId == null)
                {
                    return new TimelineChanges(timeline, new Change[0]);
                }

                if (afterChangeId != null && !await ChangeLogContainsChangeAsync(timeline.PublicChangeLog, afterChangeId, false, cancellationToken).ConfigureAwait(false))
                {
                    throw new DBConcurrencyException("Public change log does not contain change.");
                }

                if (timeline.PublicChangeLog.CommitedRange == null)
                {
                    return new TimelineChanges(timeline, new Change[0]);
                }

                // Reading starts at the first public change for a reader with no position,
                // otherwise at the sequence after its position.
                var changes = await _timelineDatabase.GetChangesAsync(timeline.PublicChangeLogKey, afterChangeId == null ? timeline.PublicChangeLog.CommitedRange.From.Sequence : afterChangeId.Sequence + 1, timeline.PublicChangeLog.CommitedRange.To.Sequence, maxChangeCount, cancellationToken).ConfigureAwait(false);
                return new TimelineChanges(timeline, changes);
            }
        }

        /// <summary>
        /// Wraps the read in a retry with a count of 3 and no delay for
        /// DBDataChangeDuringReadException, raised when a change log's committed range moved during
        /// a read; each attempt rereads the timeline from scratch.
        /// </summary>
        public async Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetNewChanges"))
            {
                return await TaskHelper.PerformTaskWithRetryAsync<TimelineChanges, DBDataChangeDuringReadException>(() => DoGetNewChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken), 3, TimeSpan.Zero, true, cancellationToken);
            }
        }

        /// <summary>
        /// Finds the log holding the reader's position, then walks the timeline's logs in order
        /// while filling up to maxChangeCount: undo changes for a position in an undo log, then
        /// public changes up to the private base, then private changes. For example, a reader
        /// inside an undo log first gets the undo of the changes it saw there, then resumes in the
        /// public log from where that undo log branched off.
        /// </summary>
        private async Task<TimelineChanges> DoGetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.DoGetNewChanges"))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                // With no position a reader starts in the private log only when the public log is
                // empty and the private log has changes; otherwise at the start of the public log.
                var changeLog = (afterChangeId == null)
                    ? timeline.PublicChangeLog.CommitedRange == null && timeline.PrivateChangeLog != null && timeline.PrivateChangeLog.CommitedRange != null ? timeline.PrivateChangeLog : timeline.PublicChangeLog
                    : await FindChangeLogWithChangeIdAsync(timeline, afterChangeId, cancellationToken).ConfigureAwait(false);

                if (changeLog == null)
                {
                    throw new DBConcurrencyException(string.Format("Timeline '{0}' does not contain change '{1}'.", timelineKey, afterChangeId));
                }

                if (changeLog.CommitedRange == null)
                {
                    return new TimelineChanges(timeline, new Change[0]);
                }

                var changes = new List<Change>();

                if (timeline.UndoChangeLogs.Any(cl => cl.ChangeLogKey == changeLog.ChangeLogKey))
                {
                    // The last undo id of the log is the mirrored id of its first change, so the
                    // undo read runs from the reader's position to the undo of the oldest change.
                    var toChangeId = GetUndoChangeIdFromUndoChangeLog(changeLog, changeLog.CommitedRange.From);
                    var undoChanges = await GetNewChangeLogChangesAsync(changeLog, changeLog.ChangeLogKey == timeline.PublicChangeLogKey, true, afterChangeId, toChangeId, maxChangeCount - changes.Count, cancellationToken).ConfigureAwait(false);
                    // After undoing back to the point the undo log branched from, the reader
                    // continues in the public log from that branch point.
                    afterChangeId = changeLog.ContinuesFrom;
                    changeLog = timeline.PublicChangeLog;
                    changes.AddRange(undoChanges);
                }

                if (changes.Count < maxChangeCount && changeLog.ChangeLogKey == timeline.PublicChangeLogKey)
                {
                    // For a replica the public read stops at the private base, since the private
                    // log continues from there.
                    var toChangeId = timeline.PrivateChangeLog == null || timeline.PrivateChangeLog.ContinuesFrom == null ? changeLog.CommitedRange.To : timeline.PrivateChangeLog.ContinuesFrom;
                    var publicChanges = await GetNewChangeLogChangesAsync(changeLog, true, false, afterChangeId, toChangeId, maxChangeCount - changes.Count, cancellationToken).ConfigureAwait(false);
                    changeLog = timeline.PrivateChangeLog;
                    // The private read then starts from the private base, which
                    // AssertChangeQueryValid accepts as a position even though it lies before the
                    // private range.
                    afterChangeId = timeline.PrivateChangeLog == null ? null : timeline.PrivateChangeLog.ContinuesFrom;
                    changes.AddRange(publicChanges);
                }

                // Reached either directly for a position in the private log or after the public
                // read; a master, or a replica without private changes, stops here.
                if (changes.Count < maxChangeCount && changeLog != null && timeline.PrivateChangeLog != null && timeline.PrivateChangeLog.CommitedRange != null && changeLog.ChangeLogKey == timeline.PrivateChangeLogKey)
                {
                    var privateChanges = await GetNewChangeLogChangesAsync(changeLog, false, false, afterChangeId, timeline.PrivateChangeLog.CommitedRange.To, maxChangeCount - changes.Count, cancellationToken).ConfigureAwait(false);
                    changes.AddRange(privateChanges);
                }

                return new TimelineChanges(timeline, changes.ToArray());
            }
        }

        /// <summary>
        /// Unlike most readers here it does not throw for an unknown timeline key; it returns
        /// false.
        /// </summary>
        public async Task<bool> TimelineContainsChangeAsync(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.TimelineContainsChange"))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                return await TimelineContainsChangeAsync(timeline, changeId, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Dictionary<string, Change>> GetChangesBySourceIdsAsync(string timelineKey, string entityType, IEnumerable<string> sourceIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetChangesBySourceIdsAsync", entityType ?? ""))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                // Source id lookups exist only for Activities timelines; any other protocol
                // throws.
                if (timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
                {
                    throw new InvalidOperationException(string.Format("Invalid operation for timeline '{0}' with update protocol '{1}'.", timelineKey, timeline.UpdateProtocol));
                }

                return await _timelineDatabase.GetChangesAsync(timeline, EntitySourceIdMapEntityTypes.GetEntityTypeId(entityType), sourceIds, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<TimelineSubscription[]> GetSubscriptionsAsync(string subscriptionName, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetSubscriptions"))
            {
                // All subscriptions are loaded and filtered by name in memory.
                return (await _timelineDatabase.GetSubscriptionsAsync(cancellationToken).ConfigureAwait(false)).Where(s => s.SubscriptionName == subscriptionName).ToArray();
            }
        }

        public async Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetSubscription"))
            {
                return await _timelineDatabase.GetSubscriptionAsync(subscriptionName, timelinePublishKey, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateSubscription"))
            {
                // Subscription keys come from the same random generator as change log keys.
                return await _timelineDatabase.CreateSubscriptionAsync(CreateChangeLogKey(), subscriptionName, timelineKey, timelinePublishKey, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UpdateSubscription"))
            {
                return await _timelineDatabase.UpdateSubscriptionAsync(subscriptionKey, newPosition, timestamp, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("DeleteSubscription"))
            {
                await _timelineDatabase.DeleteSubscriptionAsync(subscriptionKey, timestamp, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns each entity's current change in the log, paired with its base state from the
        /// entity-by-type-and-id index. A null base state is what MergeWithPublicChangesAsync
        /// treats as an entity that is new in the private log. Changes are fetched by sequence in
        /// batches of 1000, and the result follows the order the database returns them.
        /// </summary>
        private async Task<Tuple<Change, EntityValues>[]> GetCurrentChangesAsync(string changeLogKey, string entityType, int fromEntityId, int maxChangeCount, CancellationToken cancellationToken)
        {
            var currentChanges = await _changeLogEntityChangeByEntityTypeAndIdIndex.GetAsync(changeLogKey, entityType, fromEntityId, maxChangeCount, cancellationToken).ConfigureAwait(false);
            // Keyed by current change sequence so each fetched change can find its base state; two
            // index items with the same sequence would make ToDictionary throw.
            var currentChangesBySequence = currentChanges.ToDictionary(c => c.CurrentChangeSequence, c => c);

            if (currentChangesBySequence.Count == 0)
            {
                return new Tuple<Change, EntityValues>[0];
            }

            var changesToReturn = new List<Change>();

            foreach (var batch in currentChangesBySequence.Keys.Batch(1000))
            {
                var batchChanges = await _timelineDatabase.GetChangesAsync(changeLogKey, batch, cancellationToken).ConfigureAwait(false);
                changesToReturn.AddRange(batchChanges);
            }

            return changesToReturn.Select(c => Tuple.Create(c, currentChangesBySequence[c.ChangeId.Sequence].BaseState)).ToArray();
        }

        /// <summary>
        /// Turns current private changes into changes for the merge log. Each change gets remapped
        /// entity ids, is reduced to its difference from the current public state, and is dropped
        /// when that difference is empty, when it would delete a still-referenced public entity, or
        /// when it would create an entity referring to one missing from both the merge and public
        /// logs. Kept changes are renumbered after maxChangeId, and changed entity ids are recorded
        /// in entityIdMap for later changes and later types.
        /// </summary>
        private async Task<Change[]> MergeWithPublicChangesAsync(Timeline timeline, string mergeChangeLogKey, IEnumerable<Tuple<Change, EntityValues>> privateChangesWithNew, Dictionary<int, int> entityIdMap, RandomSequence maxChangeId, int maxEntityId, CancellationToken cancellationToken)
        {
            var mergedChanges = new List<Change>();

            foreach (var privateChangeWithNew in privateChangesWithNew)
            {
                var privateChange = privateChangeWithNew.Item1;
                var isNew = privateChangeWithNew.Item2 == null;

                // An entity both created and deleted in the private log never reaches the public
                // log.
                if (isNew && privateChangeWithNew.Item1.ChangeType == ChangeType.Delete)
                {
                    continue;
                }

                var privateChangeWithNewEntityIds = UpdateEntityIds(timeline.Schema, privateChange, isNew, maxEntityId, entityIdMap);
                var mergedChange = await CreatedDiffBetweenPrivateAndPublicStateAsync(timeline.PublicChangeLogKey, privateChangeWithNew.Item2, privateChangeWithNewEntityIds, isNew, maxEntityId, cancellationToken).ConfigureAwait(false);
                if (mergedChange == null)
                {
                    continue;
                }

                // A delete is kept only if the public reference count index shows no references to
                // the entity, so the merge does not delete an entity that public data still refers
                // to.
                if (mergedChange.ChangeType == ChangeType.Delete)
                {
                    var referenced = await _changeLogEntityReferenceCountIndex.IsEntityReferencedAsync(timeline.PublicChangeLogKey, mergedChange.EntityId, cancellationToken).ConfigureAwait(false);
                    if (referenced)
                    {
                        continue;
                    }
                }
                else
                {
                    // When the change sets a key that a public entity already holds, the private
                    // entity is merged into that one: a three-way merge of base, existing public
                    // values and private values is diffed against the existing values. No
                    // difference maps the private id to the existing entity and emits nothing;
                    // otherwise an Update of the existing entity is emitted. For example, a
                    // private tag with key x meeting public tag x with id 40 maps the private id
                    // to 40.
                    var newKey = GetNewKey(timeline.Schema, mergedChange);
                    if (newKey != null)
                    {
                        var changeWithSameKey = await _changeLogEntityKeyIndex.GetAsync(timeline.PublicChangeLogKey, privateChange.EntityType, newKey, cancellationToken).ConfigureAwait(false);
                        if (changeWithSameKey != null)
                        {
                            var mergedChangeWithSameKey = (await _timelineDatabase.GetChangesAsync(timeline.PublicChangeLogKey, new[] { changeWithSameKey.CurrentChangeSequence }, cancellationToken).ConfigureAwait(false)).Single();

                            if (mergedChangeWithSameKey.ChangeType != ChangeType.Delete)
                            {
                                var newWithSameKeyMergedTryValues = _mergeStrategy.Merge(privateChangeWithNew.Item2 ?? EntityValues.Empty, mergedChangeWithSameKey.NewValues, mergedChange.NewValues);
                                var mergedDiff = mergedChangeWithSameKey.NewValues.GetDiffFrom(newWithSameKeyMergedTryValues);

                                if (mergedDiff.IsEmpty)
                                {
                                    // Dictionary.Add throws if this private id was already mapped.
                                    entityIdMap.Add(privateChange.EntityId, mergedChangeWithSameKey.EntityId);
                                    continue;
                                }

                                mergedChange = new Change(mergedChange.ChangeId, ChangeType.Update, mergedChange.EntityType, mergedChangeWithSameKey.EntityId, mergedDiff, mergedChange.NewValues, mergedChange.IsUndo, mergedChange.CreatedUtcTime);
                            }
                        }
                    }

                    // Every entity id named in a reference field must exist, not deleted, in the
                    // merge log or else in the public log.
                    var referencedEntityIds = GetReferencedEntities(timeline.Schema, mergedChange);

                    if (referencedEntityIds.Count > 0)
                    {
                        var distinctEntityIds = referencedEntityIds.SelectMany(kv => kv.Value).ToHashSet();
                        var existingEntityIds = new HashSet<int>();
                        existingEntityIds.AddRange((await _changeLogEntityChangeByEntityIdIndex.GetAsync(mergeChangeLogKey, distinctEntityIds, cancellationToken).ConfigureAwait(false)).Where(pc => pc.CurrentChangeType != ChangeType.Delete).Select(pc => pc.EntityId));

                        // The public log is queried only for ids the merge log did not account
                        // for.
                        if (existingEntityIds.Count < distinctEntityIds.Count)
                        {
                            existingEntityIds.AddRange((await _changeLogEntityChangeByEntityIdIndex.GetAsync(timeline.PublicChangeLogKey, distinctEntityIds, cancellationToken).ConfigureAwait(false)).Where(pc => pc.CurrentChangeType != ChangeType.Delete).Select(pc => pc.EntityId));
                        }

                        if (existingEntityIds.Count < distinctEntityIds.Count)
                        {
                            if (mergedChange.ChangeType == ChangeType.Create)
                            {
                                // Don't create entities with references to non-existing entities
                                continue;
                            }

                            // For updates the merge strategy undoes the reference fields that
                            // point at missing entities. Old values are then kept only for fields
                            // whose undone new value still differs from the old one; if no field
                            // still changes, the update is dropped.
                            var undoneEntityValues = _mergeStrategy.Undo(mergedChange.OldValues, mergedChange.NewValues, referencedEntityIds.Where(kv => kv.Value.Any(id => !existingEntityIds.Contains(id))).Select(kv => kv.Key.Name));
                            var newCurrentOldValues = new EntityValues(mergedChange.OldValues.Where(kv => !undoneEntityValues.ContainsKey(kv.Key) || !EntityValues.ValuesEqual(undoneEntityValues[kv.Key], mergedChange.OldValues[kv.Key])).ToArray());

                            if (newCurrentOldValues.IsEmpty)
                            {
                                continue;
                            }

                            mergedChange = new Change(mergedChange.ChangeId, mergedChange.ChangeType, mergedChange.EntityType, mergedChange.EntityId, newCurrentOldValues, undoneEntityValues, mergedChange.IsUndo, mergedChange.CreatedUtcTime);
                        }
                    }
                }

                // Renumbered consecutively after the public tip or the previous merged change,
                // whatever sequence the private change had.
                maxChangeId = maxChangeId.Next();
                mergedChange = new Change(maxChangeId, mergedChange.ChangeType, mergedChange.EntityType, mergedChange.EntityId, mergedChange.OldValues, mergedChange.NewValues, mergedChange.IsUndo, mergedChange.CreatedUtcTime);
                mergedChanges.Add(mergedChange);

                // Records ids that changed, such as new entities placed after maxEntityId or
                // updates turned into creates of a new entity, so later references to the private
                // id are rewritten.
                if (mergedChange.EntityId != privateChange.EntityId)
                {
                    entityIdMap.Add(privateChange.EntityId, mergedChange.EntityId);
                }

                maxEntityId = Math.Max(maxEntityId, mergedChange.EntityId);
            }

            return mergedChanges.ToArray();
        }

        /// <summary>
        /// Collects, per reference field the change sets, the entity ids it refers to. A field
        /// whose value reads as an empty array is left out, so a change without non-empty
        /// references yields an empty dictionary and the caller skips the existence check.
        /// </summary>
        private Dictionary<ChangeLogEntityField, int[]> GetReferencedEntities(ChangeLogSchema timelineSchema, Change change)
        {
            var referencedEntityFields = timelineSchema.EntityTypes[change.EntityType].Fields.Where(f => f.Value.ReferencedEntityTypeName != null && change.NewValues.ContainsKey(f.Key)).Select(kv => kv.Value);
            var referencedEntityIds = new Dictionary<ChangeLogEntityField, int[]>();

            foreach (var f in referencedEntityFields)
            {
                var ids = change.NewValues.GetArrayOrDefault(f.Name, EmptyInt32Array);
                if (ids.Length != 0)
                {
                    referencedEntityIds.Add(f, ids);
                }
            }

            return referencedEntityIds;
        }

        /// <summary>
        /// Returns the key value a change assigns, or null when the type has no key field, the
        /// change does not set it, or an update has no old value for the key.
        /// </summary>
        private object GetNewKey(ChangeLogSchema schema, Change change)
        {
            var entityType = schema.EntityTypes[change.EntityType];

            if (entityType.KeyFieldName == null || !change.NewValues.ContainsKey(entityType.KeyFieldName) || (change.ChangeType == ChangeType.Update && !change.OldValues.ContainsKey(entityType.KeyFieldName)))
            {
                return null;
            }

            return change.NewValues[entityType.KeyFieldName];
        }

        /// <summary>
        /// Returns the mapped id when the entity was remapped during this rebase, otherwise the id
        /// itself.
        /// </summary>
        private int GetMappedEntityId(int entityId, Dictionary<int, int> entityIdMap)
        {
            return !entityIdMap.ContainsKey(entityId) ? entityId : entityIdMap[entityId];
        }

        /// <summary>
        /// New private entities get the next id after maxEntityId; existing ones get their mapped
        /// id. Reference fields in the new values are remapped too, and old values drop fields
        /// whose remapped new value now equals the old one. For example, old parent 5 and new
        /// parent 7 with 7 mapped to 5 leaves no parent change. The same instance is returned when
        /// nothing changes.
        /// </summary>
        private Change UpdateEntityIds(ChangeLogSchema schema, Change change, bool isNew, int maxEntityId, Dictionary<int, int> entityIdMap)
        {
            var newEntityId = isNew ? maxEntityId + 1 : GetMappedEntityId(change.EntityId, entityIdMap);
            var newEntityValues = UpdateEntityIds(schema.EntityTypes[change.EntityType], change.NewValues, entityIdMap);

            if (newEntityValues.Equals(change.NewValues) && newEntityId == change.EntityId)
            {
                return change;
            }

            var newOldValues = new EntityValues(change.OldValues.Where(kv => !newEntityValues.ContainsKey(kv.Key) || !EntityValues.ValuesEqual(newEntityValues[kv.Key], kv.Value)));

            return new Change(change.ChangeId, change.ChangeType, change.EntityType, newEntityId, newOldValues, newEntityValues, change.IsUndo, change.CreatedUtcTime);
        }

        /// <summary>
        /// Rewrites reference fields through entityIdMap. A single id and an id array are
        /// supported; any other non-null field value throws. The input is returned when no id
        /// changes, else a copy with only the changed fields replaced.
        /// </summary>
        private EntityValues UpdateEntityIds(ChangeLogEntityType entityType, EntityValues entityValues, Dictionary<int, int> entityIdMap)
        {
            var referencedEntityFields = entityType.Fields.Values.Where(f => f.ReferencedEntityTypeName != null && entityValues.ContainsKey(f.Name));
            var newValues = new Dictionary<string, object>();

            foreach (var f in referencedEntityFields)
            {
                object ids = EntityValuesExtensions.GetEntityIds(entityValues, f.Name);

                if (ids is int)
                {
                    var newEntityId = GetMappedEntityId((int)ids, entityIdMap);
                    if (!EntityValues.ValuesEqual(ids, newEntityId))
                    {
                        newValues.Add(f.Name, newEntityId);
                    }
                }

                else if (ids is int[])
                {
                    var newIds = ((int[])ids).Select(id => GetMappedEntityId(id, entityIdMap)).ToArray();
                    if (!EntityValues.ValuesEqual(ids, newIds))
                    {
                        newValues.Add(f.Name, newIds);
                    }
                }
                else if (ids != null)
                {
                    throw new InvalidOperationException(string.Format("Unexpected field type ({0}) for field {1} for entity type {2}", entityValues[f.Name].GetType(), f.Name, entityType.Name));
                }
            }

            return newValues.Count == 0 ? entityValues : new EntityValues(entityValues.Select(kv => newValues.ContainsKey(kv.Key) ? new KeyValuePair<string, object>(kv.Key, newValues[kv.Key]) : kv));
        }

        /// <summary>
        /// Creates pass through unchanged. For other changes the entity's current public change is
        /// found through the entity-by-id index, where sequence 0 means none and new entities skip
        /// the lookup; a sequence the database cannot return throws.
        /// </summary>
        private async Task<Change> CreatedDiffBetweenPrivateAndPublicStateAsync(string publicChangeLogKey, EntityValues baseValues, Change change, bool isNew, int maxEntityId, CancellationToken cancellationToken)
        {
            if (change.ChangeType == ChangeType.Create)
            {
                return change;
            }

            int publicChangeSequence = isNew ? 0 : (await _changeLogEntityChangeByEntityIdIndex.GetAsync(publicChangeLogKey, new[] { change.EntityId }, cancellationToken).ConfigureAwait(false)).Select(c => c.CurrentChangeSequence).SingleOrDefault();
            var publicChange = publicChangeSequence == 0 ? null : (await _timelineDatabase.GetChangesAsync(publicChangeLogKey, new[] { publicChangeSequence }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (publicChangeSequence != 0 && publicChange == null)
            {
                throw new InvalidOperationException(string.Format("Sequence '{0}' not found in change log '{1}'", publicChangeSequence, publicChangeLogKey));
            }

            return MergePublicAndPrivateChanges(baseValues, publicChange, change, maxEntityId);
        }

        /// <summary>
        /// Decides what a private Update or Delete becomes on top of the public state: an Update of
        /// an entity the public log never had becomes a Create; an Update of a publicly deleted
        /// entity survives only as an extension of an activity time interval; otherwise values are
        /// merged three-way and only the difference from public is kept. A private Delete is
        /// dropped when the public entity is missing or already deleted. Any other change type
        /// throws.
        /// </summary>
        private Change MergePublicAndPrivateChanges(EntityValues baseValues, Change publicChange, Change privateChange, int maxEntityId)
        {
            if (privateChange.ChangeType == ChangeType.Update)
            {
                if (publicChange == null)
                {
                    // Public change log has no current state. Private changes should be created in the public change log.
                    return new Change(privateChange.ChangeId, ChangeType.Create, privateChange.EntityType, privateChange.EntityId, EntityValues.Empty, privateChange.NewValues, privateChange.IsUndo, privateChange.CreatedUtcTime);
                }

                if (publicChange.ChangeType == ChangeType.Delete)
                {
                    /*
                     * Private merge is not allowed if the entity is deleted in the public change log,
                     * BUT if the private change is a change interval of an activity, it is allowed
                     * if the change extends a public change.
                     */

                    var baseInterval = ActivityTimeInterval.GetOrNull(baseValues);
                    var interval = ActivityTimeInterval.GetOrNull(privateChange.NewValues);

                    // Allowed only when both intervals exist, their start offsets are equal and
                    // the private interval ends later.
                    if (baseInterval == null || interval == null || interval.Start.Offset != baseInterval.Start.Offset || baseInterval.End >= interval.End)
                    {
                        return null;
                    }

                    EntityValues newValues;

                    // When the private interval overlaps the deleted public one, the new entity
                    // covers only the extension. For example, base 09:00 to 10:00 and private
                    // 09:00 to 10:30 give a new entity from 10:00 to 10:30.
                    if (baseInterval.End > interval.Start)
                    {
                        var mergedInterval = ActivityTimeInterval.CreateValidOrNull(baseInterval.End, interval.End);
                        if (mergedInterval == null)
                        {
                            throw new InvalidOperationException("Could not create merged time interval from " + string.Format("[{0}-{1}] and ", baseInterval.Start, baseInterval.End) + string.Format("[{0}-{1}].", interval.Start, interval.End));
                        }

                        newValues = privateChange.NewValues.AddOrReplaceWith(new EntityValues(mergedInterval.CreateFieldValue()));
                    }
                    else
                    {
                        newValues = privateChange.NewValues;
                    }

                    // The extension becomes a new entity with the next free id, as the deleted
                    // public entity is not updated.
                    return new Change(privateChange.ChangeId, ChangeType.Create, privateChange.EntityType, maxEntityId + 1, EntityValues.Empty, newValues, privateChange.IsUndo, privateChange.CreatedUtcTime);
                }

                var merged = _mergeStrategy.Merge(baseValues, publicChange.NewValues, privateChange.NewValues);

                // The diff is taken from the public new values, so it lists only fields the merge
                // changes relative to public; an empty diff means public already has the merged
                // state and no change is emitted.
                var mergedDiff = publicChange.NewValues.GetDiffFrom(merged);

                if (!mergedDiff.IsEmpty)
                {
                    return new Change(privateChange.ChangeId, privateChange.ChangeType, privateChange.EntityType, privateChange.EntityId, mergedDiff, merged, privateChange.IsUndo, privateChange.CreatedUtcTime);
                }

                return null;
            }

            if (privateChange.ChangeType == ChangeType.Delete)
            {
                // The emitted delete carries the public values as its new values, not the private
                // ones.
                return publicChange == null || publicChange.ChangeType == ChangeType.Delete
                    ? null
                    : new Change(privateChange.ChangeId, privateChange.ChangeType, privateChange.EntityType, privateChange.EntityId, EntityValues.Empty, publicChange.NewValues, privateChange.IsUndo, privateChange.CreatedUtcTime);
            }

            throw new InvalidOperationException(string.Format("Unsupported private change type ({0}) for change {1}.", privateChange.ChangeType, privateChange.ChangeId));
        }

        /// <summary>
        /// Schedules the public entity key, entity-by-id and reference count indexes, then waits
        /// until every valid public index has reached the public tip. Returns false if any does not
        /// within the wait timeout.
        /// </summary>
        private Task<bool> UpdatePublicChangeLogIndexesForMergeAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            _changeLogIndexUpdateScheduler.Schedule(ChangeLogEntityKeyIndex.Name, timeline.PublicChangeLogKey, ChangeLogType.Public, timeline.TimelineKey, timeline.Schema, true);
            _changeLogIndexUpdateScheduler.Schedule(ChangeLogEntityChangeByEntityIdIndex.Name, timeline.PublicChangeLogKey, ChangeLogType.Public, timeline.TimelineKey, timeline.Schema, false);
            _changeLogIndexUpdateScheduler.Schedule(ChangeLogEntityReferenceCountIndex.Name, timeline.PublicChangeLogKey, ChangeLogType.Public, timeline.TimelineKey, timeline.Schema, false);

            return WaitForChangeLogIndexesAsync(timeline.PublicChangeLogKey, ChangeLogIndexes.GetAllValid(ChangeLogType.Public), timeline.PublicChangeLog.CommitedRange.To, cancellationToken);
        }

        /// <summary>
        /// The private entity-by-type-and-id index feeds GetCurrentChangesAsync and must reach the
        /// private tip.
        /// </summary>
        private Task<bool> UpdatePrivateChangeLogIndexesForMergeAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            _changeLogIndexUpdateScheduler.Schedule(ChangeLogEntityChangeByEntityTypeAndIdIndex.Name, timeline.PrivateChangeLogKey, ChangeLogType.Private, timeline.TimelineKey, timeline.Schema, false);

            return WaitForChangeLogIndexAsync(timeline.PrivateChangeLogKey, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name, timeline.PrivateChangeLog.CommitedRange.To, cancellationToken);
        }

        /// <summary>
        /// The merge log gets only the entity-by-id index, the one used for reference checks, and
        /// is scheduled with no timeline key.
        /// </summary>
        private Task<bool> UpdateMergeChangeLogIndexesAsync(Timeline timeline, ChangeLog changeLog, CancellationToken cancellationToken)
        {
            _changeLogIndexUpdateScheduler.Schedule(ChangeLogEntityChangeByEntityIdIndex.Name, changeLog.ChangeLogKey, ChangeLogType.Merge, null, timeline.Schema, false);

            return WaitForChangeLogIndexAsync(changeLog.ChangeLogKey, ChangeLogEntityChangeByEntityIdIndex.Name, changeLog.CommitedRange.To, cancellationToken);
        }

        /// <summary>
        /// Waits for each index in turn and stops at the first one that fails.
        /// </summary>
        private async Task<bool> WaitForChangeLogIndexesAsync(string changeLogKey, string[] indexNames, RandomSequence minChangeId, CancellationToken cancellationToken)
        {
            foreach (var name in indexNames)
            {
                if (!await WaitForChangeLogIndexAsync(changeLogKey, name, minChangeId, cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Waits up to one minute; the result is true only when the index exists and has indexed at
        /// least up to minChangeId.
        /// </summary>
        private async Task<bool> WaitForChangeLogIndexAsync(string changeLogKey, string indexName, RandomSequence minChangeId, CancellationToken cancellationToken)
        {
            var index = await _timelineIndexService.WaitForChangeLogIndexAsync(changeLogKey, indexName, minChangeId.Sequence, TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
            return index != null && index.LastIndexedChangeId.IsEqualOrGreaterThan(minChangeId);
        }

        /// <summary>
        /// Reads changes after afterChangeId up to toChangeId from one log, converting them into
        /// undo changes for an undo log. The query is checked before reading; afterwards the log is
        /// read again, and if its committed range moved and the query no longer holds,
        /// DBDataChangeDuringReadException is raised, which the retry in GetNewChangesAsync
        /// handles.
        /// </summary>
        private async Task<Change[]> GetNewChangeLogChangesAsync(ChangeLog changeLog, bool isPublicChangeLog, bool isUndoChangeLog, RandomSequence afterChangeId, RandomSequence toChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            try
            {
                AssertChangeQueryValid(changeLog, isUndoChangeLog, afterChangeId, toChangeId);
            }
            catch (DBConcurrencyException e)
            {
                throw new DBConcurrencyException(string.Format("Invalid change log query: {0} (public:{1}, undo:{2})", changeLog.ChangeLogKey, isPublicChangeLog, isUndoChangeLog), e);
            }

            Change[] changes;

            if (isUndoChangeLog)
            {
                // Undo ids mirror the log's changes above its tip: with From 11 and To 20, the
                // undo of change 20 is 21 and the undo of change 11 is 30. A reader already at 30
                // has undone everything.
                var firstUndoChangeId = GetUndoChangeIdFromUndoChangeLog(changeLog, changeLog.CommitedRange.From);

                if (firstUndoChangeId.Equals(afterChangeId))
                {
                    return new Change[0];
                }

                // Finds how far the reader got: a real change id means nothing is undone yet, so
                // reading includes that change; an undo id means its mirrored change is already
                // undone, so reading stops before it. For example, with To 20, position 20 reads
                // 11 to 20, while undo id 23 maps to change 18 and reads 11 to 17.
                var actualUndoAfterChangeId = GetActualChangeIdFromUndoChangeLog(changeLog, afterChangeId);
                var fromSequence = changeLog.CommitedRange.From.Sequence;
                var toSequence = actualUndoAfterChangeId.Equals(afterChangeId) ? actualUndoAfterChangeId.Sequence : actualUndoAfterChangeId.Sequence - 1;

                var actualChanges = await GetChangesFromEnd(changeLog.ChangeLogKey, fromSequence, toSequence, maxChangeCount, cancellationToken).ConfigureAwait(false);
                // GetChangesFromEnd returns the newest changes first, so the most recent change is
                // undone first, each undo carrying its mirrored id.
                changes = actualChanges.Select(c => c.CreateUndo(GetUndoChangeIdFromUndoChangeLog(changeLog, c.ChangeId))).ToArray();
            }
            else
            {
                // A reader at the tip gets nothing, without a database read.
                if (changeLog.CommitedRange.To.Equals(afterChangeId))
                {
                    return new Change[0];
                }

                // A reader with no position starts at the first change of the range, otherwise at
                // the next sequence.
                var fromSequence = (afterChangeId == null) ? changeLog.CommitedRange.From.Sequence : afterChangeId.Sequence + 1;
                var toSequence = toChangeId.Sequence;
                changes = await _timelineDatabase.GetChangesAsync(changeLog.ChangeLogKey, fromSequence, toSequence, maxChangeCount, cancellationToken).ConfigureAwait(false);
            }

            var updatedChangeLog = await _timelineDatabase.GetChangeLogAsync(changeLog.ChangeLogKey, cancellationToken).ConfigureAwait(false);

            // The recheck runs only when the committed range moved during the read.
            if (!changeLog.CommitedRange.Equals(updatedChangeLog.CommitedRange))
            {
                try
                {
                    AssertChangeQueryValid(updatedChangeLog, isUndoChangeLog, afterChangeId, toChangeId);
                }
                catch (DBConcurrencyException e)
                {
                    throw new DBDataChangeDuringReadException(string.Format("Data changed while reading changes from change log: {0} (public:{1}, undo:{2})", changeLog.ChangeLogKey, isPublicChangeLog, isUndoChangeLog), e);
                }
            }

            return changes;
        }

        private void AssertChangeQueryValid(ChangeLog changeLog, bool isUndoChangeLog, RandomSequence afterChangeId, RandomSequence toChangeId)
        {
            if (changeLog.CommitedRange == null)
            {
                // This could happen if the entire change log gets deleted by other process
                throw new DBConcurrencyException("Change log is empty: " + changeLog.ChangeLogKey);
            }

            // For undo logs the valid range spans from the first real change to the last undo id,
            // so both real and undo positions are accepted; the log's ContinuesFrom is also
            // accepted as a position even though it lies before the range.
            var range = isUndoChangeLog ? new RandomSequenceRange(changeLog.CommitedRange.From, GetUndoChangeIdFromUndoChangeLog(changeLog, changeLog.CommitedRange.From)) : changeLog.CommitedRange;

            if (afterChangeId != null && !Equals(afterChangeId, changeLog.ContinuesFrom) && !range.IsChangeInRange(afterChangeId))
            {
                // This could happen if the change log gets compacted (rebase) from certain position
                throw new DBConcurrencyException("After change not valid: " + changeLog.ChangeLogKey);
            }

            if (!range.IsChangeInRange(toChangeId))
            {
                // This could happen if data in change log gets deleted from end
                throw new DBConcurrencyException("To change not valid: " + changeLog.ChangeLogKey);
            }
        }

        /// <summary>
        /// Reads the newest changes in the range, at most maxChangeCount, by moving a window
        /// backwards from toSequence, so a long log is not read in full. A window that yields fewer
        /// changes than asked, because of sequence gaps, is followed by one just before it. For
        /// example, from 1, to 100 and max 10 first reads 91 to 100; if that yields 7, the next
        /// window is 88 to 90 asking for 3.
        /// </summary>
        private async Task<Change[]> GetChangesFromEnd(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            IEnumerable<Change> changes = new Change[0];
            var batchFromSequence = Math.Max(fromSequence, toSequence - maxChangeCount + 1);
            var batchToSequence = toSequence;
            var changeCount = 0;

            while (changeCount < maxChangeCount)
            {
                var batchChanges = await _timelineDatabase.GetChangesAsync(changeLogKey, batchFromSequence, batchToSequence, maxChangeCount - changeCount, cancellationToken).ConfigureAwait(false);
                changes = batchChanges.Concat(changes);
                changeCount += batchChanges.Length;

                // The window that reached fromSequence is the last one, even when it returned
                // fewer changes than asked.
                if (batchFromSequence == fromSequence)
                {
                    break;
                }

                batchToSequence = batchFromSequence - 1;
                batchFromSequence = Math.Max(fromSequence, batchFromSequence - maxChangeCount + changeCount);
            }

            // Each older window is placed before the newer ones, so reversing gives newest-first
            // order overall for the undo conversion.
            return changes.Reverse().ToArray();
        }

        /// <summary>
        /// Checks the public log, then the private log, then each undo log, in the order
        /// EnumerateTimelineChangeLogs yields; any log other than public and private is searched as
        /// an undo log, so undo ids are recognized too.
        /// </summary>
        private async Task<ChangeLog> FindChangeLogWithChangeIdAsync(Timeline timeline, RandomSequence changeId, CancellationToken cancellationToken)
        {
            foreach (var changeLog in EnumerateTimelineChangeLogs(timeline))
            {
                var isUndoLog = !changeLog.ChangeLogKey.IsAnyOf(timeline.PublicChangeLogKey, timeline.PrivateChangeLogKey);

                if (await ChangeLogContainsChangeAsync(changeLog, changeId, isUndoLog, cancellationToken).ConfigureAwait(false))
                {
                    return changeLog;
                }
            }

            return null;
        }

        /// <summary>
        /// Lets a caller through when the public log is unlocked or locked with its key. A lock
        /// under another key blocks for one minute from the lock time, after which it is logged and
        /// ignored. For example, a foreign lock 30 seconds old throws DBConcurrencyException, one
        /// 90 seconds old does not. A missing lock time makes the comparison false, so such a lock
        /// counts as expired.
        /// </summary>
        private void AssertPublicChangeLogLockKey(Timeline timeline, string publicChangeLogLockKey)
        {
            if (timeline.PublicChangeLog.ChangeLogLockKey != null && timeline.PublicChangeLog.ChangeLogLockKey != publicChangeLogLockKey)
            {
                var isPublicChangeLogLockExpired = !((Clock.UtcNow() - (DateTimeOffset?)timeline.PublicChangeLog.ChangeLogLockedUtcTime) < TimeSpan.FromMinutes(1));
                if (!isPublicChangeLogLockExpired)
                {
                    throw new DBConcurrencyException("Invalid public change lock key for timeline '" + timeline.TimelineKey + "'. Expected '" + timeline.PublicChangeLog.ChangeLogLockKey + "', but was '" + publicChangeLogLockKey + "'");
                }

                ApplicationLog.WriteInfo("Public change log lock for timeline '{0}' older than 1 minute. Lock not valid.", timeline.TimelineKey);
            }
        }

        /// <summary>
        /// Releases the public log lock. An unlocked log is returned without a save; a lock under
        /// another key is released only once it is over a minute old, as
        /// AssertPublicChangeLogLockKey throws before that.
        /// </summary>
        public async Task<Timeline> UnlockPublicChangeLogIfLocked(string timelineKey, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.UnlockPublicChangeLogIfLocked"))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                if (timeline.PublicChangeLog.ChangeLogLockKey == null)
                {
                    return timeline;
                }

                AssertPublicChangeLogLockKey(timeline, publicChangeLogLockKey);

                var updatedTimeline = await SaveTimelineAsync(timeline, timeline.SetPublicChangeLog(timeline.PublicChangeLog.UnlockChangeLog()), null, null, cancellationToken, null, null, true).ConfigureAwait(false);
                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, updatedTimeline));

                return updatedTimeline;
            }
        }

        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetTimelineAsync"))
            {
                return await _timelineDatabase.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetTimelineAsync(singleInstanceKey)"))
            {
                return await _timelineDatabase.GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetTimelines"))
            {
                return await _timelineDatabase.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public Task<string[]> GetTimelineKeysAsync(CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelineKeysAsync(cancellationToken);
        }

        /// <summary>
        /// Retires undo logs that no subscription of this timeline still points into. A
        /// subscription positioned in the public or private log keeps no undo log; one positioned
        /// in an undo log keeps that log; one found nowhere is deleted. Removal takes two calls:
        /// the first marks an unused log with the current time, and a call more than a minute later
        /// removes it, while a log in use again loses its mark.
        /// </summary>
        public async Task<Timeline> DeleteUnusedChangeLogsAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.DeleteUnusedChangeLogs"))
            {
                if (timeline == null)
                {
                    throw new ArgumentNullException(nameof(timeline));
                }

                // Without undo logs nothing is saved; otherwise the timeline is saved and
                // published even when no mark changed.
                if (timeline.UndoChangeLogs.Length == 0)
                {
                    return timeline;
                }

                var subscriptions = await _timelineDatabase.GetSubscriptionsAsync(cancellationToken).ConfigureAwait(false);

                // Starts with every undo log as unused; logs that hold a subscription position are
                // removed from this set.
                var unusedChangeLogs = new HashSet<ChangeLog>(timeline.UndoChangeLogs);

                foreach (var subscription in subscriptions.Where(s => s.TimelinePublishKey == timeline.PublishKey))
                {
                    if (!await ChangeLogContainsChangeAsync(timeline.PublicChangeLog, subscription.SubscriptionPosition, false, cancellationToken).ConfigureAwait(false))
                    {
                        // PrivateChangeLog may be null here; ChangeLogContainsChangeAsync returns
                        // false for a null log.
                        if (!await ChangeLogContainsChangeAsync(timeline.PrivateChangeLog, subscription.SubscriptionPosition, false, cancellationToken).ConfigureAwait(false))
                        {
                            var found = false;

                            foreach (var undoChangeLog in timeline.UndoChangeLogs)
                            {
                                if (await ChangeLogContainsChangeAsync(undoChangeLog, subscription.SubscriptionPosition, true, cancellationToken).ConfigureAwait(false))
                                {
                                    unusedChangeLogs.Remove(undoChangeLog);
                                    found = true;
                                    break;
                                }
                            }

                            if (!found)
                            {
                                // A subscription whose position lies in none of the timeline's
                                // logs is deleted, using its timestamp.
                                await _timelineDatabase.DeleteSubscriptionAsync(subscription.SubscriptionKey, subscription.Timestamp, cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }
                }

                var utcNow = Clock.DateTimeUtcNow();
                var deletedChangeLogs = new HashSet<ChangeLog>();
                var updatedTimeline = timeline;

                foreach (var cl in updatedTimeline.UndoChangeLogs)
                {
                    if (unusedChangeLogs.Contains(cl))
                    {
                        if (!updatedTimeline.UndoChangeLogUnusedUtcTimes.ContainsKey(cl.ChangeLogKey))
                        {
                            updatedTimeline = updatedTimeline.MarkUndoChangeLogAsUnused(cl.ChangeLogKey);
                        }
                        else if (utcNow - updatedTimeline.UndoChangeLogUnusedUtcTimes[cl.ChangeLogKey] > TimeSpan.FromMinutes(1))
                        {
                            deletedChangeLogs.Add(cl);
                        }
                    }
                    else if (updatedTimeline.UndoChangeLogUnusedUtcTimes.ContainsKey(cl.ChangeLogKey))
                    {
                        updatedTimeline = updatedTimeline.ClearUndoChangeLogUnusedTime(cl.ChangeLogKey);
                    }
                }

                // Removed logs leave only the timeline; their stored data goes when
                // DeleteUnreferencedChangeLogsAsync finds them unreferenced and old enough.
                updatedTimeline = updatedTimeline.SetUndoChangeLogs(updatedTimeline.UndoChangeLogs.Where(cl => !deletedChangeLogs.Contains(cl)));
                updatedTimeline = await SaveTimelineAsync(timeline, updatedTimeline, null, null, cancellationToken, null, null, true).ConfigureAwait(false);
                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, updatedTimeline));

                return updatedTimeline;
            }
        }

        public async Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, object entityKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetEntityIdByEntityKey"))
            {
                // Looks the key up in the log that currently holds it for this timeline; null when
                // no entity has the key.
                return (await GetEntityKeyViewItemByEntityKeyAsync(timelineKey, entityType, entityKey, cancellationToken).ConfigureAwait(false))?.Item2.EntityId;
            }
        }

        public async Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, string entityType, object entityKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetLastChangeByEntityKey"))
            {
                var indexItem = await GetEntityKeyViewItemByEntityKeyAsync(timelineKey, entityType, entityKey, cancellationToken).ConfigureAwait(false);

                if (indexItem == null)
                {
                    return null;
                }

                // Reads the single change at the entity's current sequence from the log the index
                // item came from.
                return (await _timelineDatabase.GetChangesAsync(indexItem.Item1.ChangeLogKey, indexItem.Item2.CurrentChangeSequence, indexItem.Item2.CurrentChangeSequence, 1, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            }
        }

        /// <summary>
        /// Fetches the given change ids, first from the private log, then the rest from the public
        /// log, each limited to ids within that log's range. Ids found in neither are omitted, and
        /// fetched changes whose full id differs from the requested one are discarded. The result
        /// follows dictionary order, not input order.
        /// </summary>
        public async Task<TimelineChanges> GetChangesAsync(string timelineKey, IEnumerable<RandomSequence> changeIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetChanges (changeids)"))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                var changeIdArray = changeIds.ToArray();

                if (changeIdArray.Length == 0)
                {
                    return new TimelineChanges(timeline, new Change[0]);
                }

                var foundChanges = new Dictionary<RandomSequence, Change>();

                if (timeline.PrivateChangeLog != null && timeline.PrivateChangeLog.CommitedRange != null)
                {
                    var privateChangeIds = changeIdArray.Where(id => timeline.PrivateChangeLog.CommitedRange.IsChangeInRange(id)).ToHashSet();

                    if (privateChangeIds.Count > 0)
                    {
                        (await _timelineDatabase.GetChangesAsync(timeline.PrivateChangeLogKey, privateChangeIds.Select(id => id.Sequence), cancellationToken).ConfigureAwait(false)).Where(c => privateChangeIds.Contains(c.ChangeId)).Each(c => foundChanges.Add(c.ChangeId, c));
                    }
                }

                if (foundChanges.Count < changeIdArray.Length && timeline.PublicChangeLog.CommitedRange != null)
                {
                    var publicChangeIds = changeIdArray.Where(id => !foundChanges.ContainsKey(id) && timeline.PublicChangeLog.CommitedRange.IsChangeInRange(id)).ToHashSet();

                    if (publicChangeIds.Count > 0)
                    {
                        (await _timelineDatabase.GetChangesAsync(timeline.PublicChangeLogKey, publicChangeIds.Select(id => id.Sequence), cancellationToken).ConfigureAwait(false)).Where(c => publicChangeIds.Contains(c.ChangeId)).Each(c => foundChanges.Add(c.ChangeId, c));
                    }
                }

                return new TimelineChanges(timeline, foundChanges.Values.ToArray());
            }
        }

        /// <summary>
        /// Reads a sequence range across the timeline's combined view: public changes up to the
        /// private base, then private changes. For example, with a private base at 50, a request
        /// for 40 to 60 reads public 40 to 50 and private 50 to 60, while 55 to 60 reads only the
        /// private log. Without a base the private log is used if it has changes, else the public
        /// log.
        /// </summary>
        public async Task<TimelineChanges> GetChangesAsync(string timelineKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.GetChanges (from, to)"))
            {
                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                var changes = new List<Change>();

                // Skips a log whose committed range does not overlap the request, or once
                // maxChangeCount is reached; a null range compares false and is skipped.
                Func<ChangeLog, int, int, Task> addChangesAsync = async (cl, from, to) =>
                {
                    if (cl.CommitedRange?.To.Sequence >= from)
                    {
                        if (cl.CommitedRange?.From.Sequence <= to)
                        {
                            if (changes.Count < maxChangeCount)
                            {
                                changes.AddRange(await _timelineDatabase.GetChangesAsync(cl.ChangeLogKey, from, to, maxChangeCount - changes.Count, cancellationToken).ConfigureAwait(false));
                            }
                        }
                    }
                };

                if (timeline.PrivateChangeLog?.ContinuesFrom != null)
                {
                    if (timeline.PrivateChangeLog.ContinuesFrom.Sequence >= fromSequence)
                    {
                        await addChangesAsync(timeline.PublicChangeLog, fromSequence, Math.Min(toSequence, timeline.PrivateChangeLog.ContinuesFrom.Sequence)).ConfigureAwait(false);

                        if (timeline.PrivateChangeLog.ContinuesFrom.Sequence < toSequence)
                        {
                            await addChangesAsync(timeline.PrivateChangeLog, timeline.PrivateChangeLog.ContinuesFrom.Sequence, toSequence).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        await addChangesAsync(timeline.PrivateChangeLog, fromSequence, toSequence).ConfigureAwait(false);
                    }
                }
                else if (timeline.PrivateChangeLog?.CommitedRange != null)
                {
                    await addChangesAsync(timeline.PrivateChangeLog, fromSequence, toSequence).ConfigureAwait(false);
                }
                else
                {
                    await addChangesAsync(timeline.PublicChangeLog, fromSequence, toSequence).ConfigureAwait(false);
                }

                return new TimelineChanges(timeline, changes.ToArray());
            }
        }

        public async Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType, int[] entityIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetEntitySourceIds"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An empty id list returns before the timeline is read, so an unknown timeline key
                // does not throw in that case.
                if (entityIds.Length == 0)
                {
                    return new Dictionary<int, string>();
                }

                var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                AssertTimelineExists(timelineKey, timeline);

                if (timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
                {
                    throw new InvalidOperationException(string.Format("Invalid operation for timeline '{0}' with update protocol '{1}'.", timelineKey, timeline.UpdateProtocol));
                }

                // Source ids are read from the public log only.
                return await _timelineDatabase.GetEntitySourceIdsAsync(timeline.PublicChangeLogKey, entityType, entityIds, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sets the timeline's home environment; checkMaxTimelineEnvironments goes to the
        /// constraint check in SaveTimelineAsync, and this is the one caller here that may pass
        /// false.
        /// </summary>
        public async Task<Timeline> SetHomeEnvironmentAsync(Timeline timeline, string homeEnvironmentId, bool checkMaxTimelineEnvironments, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SetHomeEnvironment"))
            {
                if (homeEnvironmentId == null)
                {
                    throw new ArgumentNullException(nameof(homeEnvironmentId));
                }

                var updatedTimeline = timeline.SetEnvironmentId(homeEnvironmentId);
                var savedTimeline = await SaveTimelineAsync(timeline, updatedTimeline, null, null, cancellationToken, null, null, checkMaxTimelineEnvironments).ConfigureAwait(false);
                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, savedTimeline));
                return savedTimeline;
            }
        }

        public Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelineHistoryAsync(cancellationToken);
        }

        /// <summary>
        /// Saves property updates on their own, without any changes.
        /// </summary>
        public async Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.SetPropertyUpdates"))
            {
                var updatedTimeline = ApplyPropertyUpdates(timeline, propertyUpdates);
                updatedTimeline = await SaveTimelineAsync(timeline, updatedTimeline, null, null, cancellationToken, null, null, true).ConfigureAwait(false);
                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, updatedTimeline));
                return updatedTimeline;
            }
        }

        /// <summary>
        /// Loads subscriptions, environments, change log keys and timelines once, then deletes what
        /// those timelines no longer reference and trims the history to the given count. The three
        /// delete steps log and skip failures per item, so one bad item does not stop the rest.
        /// </summary>
        public async Task CollectGarbageAsync(TimeSpan maxTimelineEnvironmentAge, TimeSpan maxChangeLogAge, int maxTimelineHistoryKeepCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.CollectGarbage"))
            {
                var subscriptions = await _timelineDatabase.GetSubscriptionsAsync(cancellationToken).ConfigureAwait(false);
                var timelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                var changeLogKeys = await _timelineDatabase.GetChangeLogKeysAsync(cancellationToken).ConfigureAwait(false);
                var timelines = await GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

                await DeleteUnreferencedSubscriptionsAsync(timelines, subscriptions, cancellationToken);
                await DeleteUnreferencedTimelineEnvironmentsAsync(timelines, timelineEnvironments, maxTimelineEnvironmentAge, cancellationToken);
                await DeleteUnreferencedChangeLogsAsync(timelines, changeLogKeys, maxChangeLogAge, cancellationToken);
                await _timelineDatabase.DeleteOldTimelineHistoryEntriesAsync(maxTimelineHistoryKeepCount, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The save path for timeline updates. The constraint service lock is held for the whole
        /// database write, and the check receives both states, the environment-limit flag, a way to
        /// list all timelines and the current device's environment id.
        /// </summary>
        private async Task<Timeline> SaveTimelineAsync(Timeline timelineBeforeUpdate, Timeline timelineAfterUpdate, IDictionary<string, Change[]> changesToAddByChangeLogKey, TimelineHistoryEntry timelineHistoryEntry, CancellationToken cancellationToken, EntitySourceMapEntry[] entitySourceMapCreates, EntitySourceMapEntry[] entitySourceMapUpdates, bool checkMaxTimelineEnvironments)
        {
            using (await _timelineConstraintService.LockAndAssertUpdateAsync(checkMaxTimelineEnvironments, timelineBeforeUpdate, timelineAfterUpdate, GetTimelinesAsync, async ct => (await _deviceInfoReader.GetDeviceInfoAsync(ct).ConfigureAwait(false)).EnvironmentId, cancellationToken).ConfigureAwait(false))
            {
                return await _timelineDatabase.SaveTimelineAsync(timelineBeforeUpdate, timelineAfterUpdate, changesToAddByChangeLogKey, entitySourceMapCreates, entitySourceMapUpdates, timelineHistoryEntry, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteUnreferencedSubscriptionsAsync(Timeline[] timelines, TimelineSubscription[] subscriptions, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.DeleteUnreferencedSubscriptions"))
            {
                // Publish keys are compared ignoring case.
                var timelinePublishKeys = timelines.Select(t => t.PublishKey).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var subscription in subscriptions.Where(s => !timelinePublishKeys.Contains(s.TimelinePublishKey)))
                {
                    try
                    {
                        await _timelineDatabase.DeleteSubscriptionAsync(subscription.SubscriptionKey, subscription.Timestamp, cancellationToken).ConfigureAwait(false);
                        ApplicationLog.WriteInfo("Timeline subscriptions for timeline '{0}' deleted.", subscription.TimelineKey);
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                        ApplicationLog.WriteError("Error deleting timeline subscriptions for timeline '{0}'.", subscription.TimelineKey);
                    }
                }
            }
        }

        private async Task DeleteUnreferencedTimelineEnvironmentsAsync(Timeline[] timelines, TimelineEnvironment[] timelineEnvironments, TimeSpan maxAge, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.DeleteUnreferencedTimelineEnvironments"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var utcNow = DateTime.UtcNow;

                // An environment is deleted only when it has not been updated for longer than
                // maxAge and no timeline has it as home.
                var timelineEnvironmentsToDelete = timelineEnvironments
                    .Where(te => utcNow.Subtract(te.UpdatedUtcTime) > maxAge && timelines.All(t => t.EnvironmentId != te.Environment.EnvironmentId))
                    .ToArray();

                foreach (var timelineEnvironment in timelineEnvironmentsToDelete)
                {
                    try
                    {
                        await _timelineEnvironmentDatabase.DeleteAsync(timelineEnvironment.Environment.EnvironmentId, timelineEnvironment.Timestamp.Format(), cancellationToken).ConfigureAwait(false);
                        ApplicationLog.WriteInfo("Timeline environment for database '" + timelineEnvironment.Environment.EnvironmentId + "' deleted.");
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                        ApplicationLog.WriteError("Error deleting timeline environment for database '" + timelineEnvironment.Environment.EnvironmentId + "'.");
                    }
                }
            }
        }

        private async Task DeleteUnreferencedChangeLogsAsync(Timeline[] timelines, string[] changeLogKeys, TimeSpan maxAge, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.DeleteUnreferencedChangeLogsAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var utcNow = DateTime.UtcNow;
                // Keys of change logs not used by any timeline as public, private or undo log.
                var unreferencedChangeLogKeys = changeLogKeys.Except(timelines.SelectMany(EnumerateTimelineChangeLogs).Select(t => t.ChangeLogKey)).ToArray();

                foreach (var changeLogKey in unreferencedChangeLogKeys)
                {
                    try
                    {
                        var changeLog = await _timelineDatabase.GetChangeLogAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
                        // The age check keeps recently written logs, such as the merge log a
                        // running rebase saves before it attaches that log to the timeline.
                        if (utcNow.Subtract(changeLog.UpdatedUtcTime) > maxAge)
                        {
                            await _timelineDatabase.DeleteChangeLogAsync(changeLogKey, changeLog.Timestamp, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                        ApplicationLog.WriteError("Error deleting change log '" + changeLogKey + "'.");
                    }
                }
            }
        }

        /// <summary>
        /// Finds which log currently holds an entity key, with its index item. A master, or a
        /// replica with neither base nor private changes, is searched in the public log only. A
        /// replica searches its private log first; otherwise the public log is searched as of the
        /// private base, which needs the public key index at least at that base, and the lookup
        /// fails with rebase-required errors once the index has moved beyond it.
        /// </summary>
        private async Task<Tuple<ChangeLog, EntityKeyViewItem>> GetEntityKeyViewItemByEntityKeyAsync(string timelineKey, string entityType, object entityKey, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertTimelineExists(timelineKey, timeline);

            if ((timeline.PrivateChangeLog == null || timeline.PrivateChangeLog.ContinuesFrom == null) && (timeline.PrivateChangeLog == null || timeline.PrivateChangeLog.CommitedRange == null))
            {
                var publicChangeLogItem = await GetEntityKeyViewItemByEntityKeyAsync(timeline.PublicChangeLog, timeline.Schema, entityType, entityKey, cancellationToken).ConfigureAwait(false);
                return publicChangeLogItem == null ? null : Tuple.Create(timeline.PublicChangeLog, publicChangeLogItem);
            }

            EntityKeyViewItem privateChangeLogItem;

            if (timeline.PrivateChangeLog.CommitedRange != null)
            {
                privateChangeLogItem = await GetEntityKeyViewItemByEntityKeyAsync(timeline.PrivateChangeLog, timeline.Schema, entityType, entityKey, cancellationToken).ConfigureAwait(false);
                // A private hit wins; a private miss is final only when the private log has no
                // public base to fall back on.
                if (privateChangeLogItem != null || timeline.PrivateChangeLog.ContinuesFrom == null)
                {
                    return privateChangeLogItem == null ? null : Tuple.Create(timeline.PrivateChangeLog, privateChangeLogItem);
                }
            }

            // Without public changes or without a base there is nothing to fall back on.
            if (timeline.PublicChangeLog.CommitedRange == null || timeline.PrivateChangeLog.ContinuesFrom == null)
            {
                return null;
            }

            // Check public index
            var entityKeyIndex = await _timelineIndexService.WaitForChangeLogIndexAsync(timeline.PublicChangeLogKey, ChangeLogEntityKeyIndex.Name, timeline.PrivateChangeLog.ContinuesFrom.Sequence, TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
            // The index must cover at least the private base, or a missing key could not be told
            // apart from one not yet indexed.
            if (entityKeyIndex == null || (entityKeyIndex.LastIndexedChangeId?.Sequence ?? 0) < timeline.PrivateChangeLog.ContinuesFrom.Sequence)
            {
                throw new InvalidOperationException("Public change log entity key index not up-to-date");
            }

            privateChangeLogItem = await _changeLogEntityKeyIndex.GetAsync(timeline.PublicChangeLogKey, entityType, entityKey, cancellationToken).ConfigureAwait(false);

            if (privateChangeLogItem != null)
            {
                // A hit newer than the private base belongs to public changes this replica has not
                // been rebased onto.
                if (privateChangeLogItem.CurrentChangeSequence > timeline.PrivateChangeLog.ContinuesFrom.Sequence)
                {
                    throw new InvalidOperationException("Public change log index position is beyond private change log base. Rebase is required.");
                }

                return Tuple.Create(timeline.PublicChangeLog, privateChangeLogItem);
            }

            // Make sure the index has not been updated during the read
            if ((entityKeyIndex.LastIndexedChangeId?.Sequence ?? 0) > timeline.PrivateChangeLog.ContinuesFrom.Sequence)
            {
                throw new InvalidOperationException("Public change log index position is beyond private change log base. Rebase is required.");
            }
            else if (!Equals((await _timelineIndexService.GetIndexAsync(timeline.PublicChangeLogKey, ChangeLogEntityKeyIndex.Name, cancellationToken).ConfigureAwait(false))?.Timestamp, entityKeyIndex.Timestamp))
            {
                throw new InvalidOperationException("Entity key index changed during read.");
            }

            return null;
        }

        /// <summary>
        /// Looks the key up in one log after its entity key index has reached the log's tip; a log
        /// without changes has no entry.
        /// </summary>
        private async Task<EntityKeyViewItem> GetEntityKeyViewItemByEntityKeyAsync(ChangeLog changeLog, ChangeLogSchema schema, string entityType, object entityKey, CancellationToken cancellationToken)
        {
            if (changeLog?.CommitedRange == null)
            {
                return null;
            }

            var isIndexUpToDate = await WaitForChangeLogIndexAsync(changeLog.ChangeLogKey, ChangeLogEntityKeyIndex.Name, changeLog.CommitedRange.To, cancellationToken).ConfigureAwait(false);
            if (!isIndexUpToDate)
            {
                throw new InvalidOperationException("Public change log entity key index not up-to-date");
            }

            return await _changeLogEntityKeyIndex.GetAsync(changeLog.ChangeLogKey, entityType, entityKey, cancellationToken).ConfigureAwait(false);
        }

        private async Task<bool> ChangeLogContainsChangeAsync(ChangeLog changeLog, RandomSequence changeId, bool isUndoLog, CancellationToken cancellationToken)
        {
            // An undo id is first mapped back to the real change it mirrors.
            if (isUndoLog)
            {
                changeId = GetActualChangeIdFromUndoChangeLog(changeLog, changeId);
            }

            // A missing or empty log contains no change.
            // The ends of the range are matched without a database read.
            if (changeId == null || changeLog?.CommitedRange == null || !changeLog.CommitedRange.IsChangeInRange(changeId))
            {
                return false;
            }

            if (changeId.Equals(changeLog.CommitedRange.From) || changeId.Equals(changeLog.CommitedRange.To))
            {
                return true;
            }

            // A middle id is confirmed by reading the id stored at its sequence and comparing the
            // whole id, including its random value.
            var foundChangeId = (await _timelineDatabase.GetChangeIdsAsync(changeLog.ChangeLogKey, new[] { changeId.Sequence }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            return changeId.Equals(foundChangeId);
        }

        /// <summary>
        /// Maps an undo id back to the real change it mirrors: a sequence s above the log's tip
        /// becomes 2 × To − s + 1, so with To 20 undo id 23 maps to change 18. Ids at or below the
        /// tip, null ids and logs without changes pass through.
        /// </summary>
        private RandomSequence GetActualChangeIdFromUndoChangeLog(ChangeLog undoChangeLog, RandomSequence changeId)
        {
            return changeId == null || undoChangeLog.CommitedRange == null || changeId.Sequence <= undoChangeLog.CommitedRange.To.Sequence ? changeId : new RandomSequence(2 * undoChangeLog.CommitedRange.To.Sequence - changeId.Sequence + 1, changeId.RandomValue);
        }

        /// <summary>
        /// Inverse mapping for real changes at or below the tip: with To 20 change 18 maps to undo
        /// id 23 and change 20 to 21. Higher ids pass through, and the random value is kept either
        /// way.
        /// </summary>
        private RandomSequence GetUndoChangeIdFromUndoChangeLog(ChangeLog undoChangeLog, RandomSequence changeId)
        {
            return changeId == null || undoChangeLog.CommitedRange == null || changeId.Sequence > undoChangeLog.CommitedRange.To.Sequence ? changeId : new RandomSequence(2 * undoChangeLog.CommitedRange.To.Sequence - changeId.Sequence + 1, changeId.RandomValue);
        }

        /// <summary>
        /// Builds a key from 8 random bytes, Base32-encoded and lowercased.
        /// </summary>
        private string CreateChangeLogKey()
        {
            byte[] array = new byte[8];
            _randomKeyGenerator.GetBytes(array);
            return Base32.Encode(array).ToLowerInvariant();
        }

        private void AssertTimelineExists(string timelineKey, Timeline timeline)
        {
            if (timeline == null)
            {
                throw new TimelineNotFoundException(timelineKey);
            }
        }

        /// <summary>
        /// Drops from the head of the private log the changes the import just put into the public
        /// log. If the import includes the private tip, the private range is cleared. If it starts
        /// at the private start, stored private ids are compared one by one with the imported ids:
        /// the first mismatch, or the next stored id after a full match, becomes the new start, and
        /// the last match the new base. For example, private 101 to 110 and imported 101 to 104
        /// give a range from 105 based on 104. Any other import leaves the private log unchanged.
        /// </summary>
        private async Task<Timeline> RemoveChangesFromPrivateChangeLogAsync(Timeline timeline, Change[] changes, CancellationToken cancellationToken)
        {
            if (changes == null || !changes.Any() || timeline.PrivateChangeLog == null || timeline.PrivateChangeLog.CommitedRange == null)
            {
                return timeline;
            }

            if (changes.Any(c => c.ChangeId.Equals(timeline.PrivateChangeLog.CommitedRange.To)))
            {
                timeline = timeline.SetPrivateChangeLog(timeline.PrivateChangeLog.SetCommitedRange(null, null));
            }
            else if (changes.First().ChangeId.Equals(timeline.PrivateChangeLog.CommitedRange.From))
            {
                // Reads stored ids from the first imported sequence to one past the last, so the
                // id after a full match is available too.
                var existingContinuesFromChanges = await _timelineDatabase.GetChangeIdsAsync(timeline.PrivateChangeLogKey, changes.First().ChangeId.Sequence, changes.Last().ChangeId.Sequence + 1, int.MaxValue, cancellationToken).ConfigureAwait(false);

                RandomSequence existingContinuesFrom = null;
                RandomSequence newFrom = null;

                for (var i = 0; i < changes.Length; i++)
                {
                    if (!existingContinuesFromChanges[i].Equals(changes[i].ChangeId))
                    {
                        newFrom = existingContinuesFromChanges[i];
                        break;
                    }

                    existingContinuesFrom = existingContinuesFromChanges[i];
                }

                if (newFrom == null && existingContinuesFromChanges.Length > changes.Length)
                {
                    newFrom = existingContinuesFromChanges[changes.Length];
                }

                var newRange = new RandomSequenceRange(newFrom, timeline.PrivateChangeLog.CommitedRange.To);

                var updatedChangeLog = await SetCommitedRangeAsync(timeline.PrivateChangeLog, newRange, existingContinuesFrom, cancellationToken);
                timeline = timeline.SetPrivateChangeLog(updatedChangeLog);
            }

            return timeline;
        }

        /// <summary>
        /// Applies a new range and base while allowing only the start to move. A new start must be
        /// the id actually stored first in the new range, and the end must stay the same; either
        /// violation throws InvalidOperationException.
        /// </summary>
        private async Task<ChangeLog> SetCommitedRangeAsync(ChangeLog changeLog, RandomSequenceRange commitedRange, RandomSequence continuesFrom, CancellationToken cancellationToken)
        {
            var updatedChangeLog = changeLog.SetCommitedRange(commitedRange, continuesFrom);

            if (updatedChangeLog.CommitedRange != null)
            {
                if (!updatedChangeLog.CommitedRange.From.Equals(changeLog.CommitedRange.From))
                {
                    var idByFrom = (await _timelineDatabase.GetChangeIdsAsync(changeLog.ChangeLogKey, updatedChangeLog.CommitedRange.From.Sequence, updatedChangeLog.CommitedRange.To.Sequence, 1, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

                    if (!updatedChangeLog.CommitedRange.From.Equals(idByFrom))
                    {
                        throw new InvalidOperationException("Invalid from in the new commited range: " + commitedRange.From);
                    }
                }

                if (!updatedChangeLog.CommitedRange.To.Equals(changeLog.CommitedRange.To))
                {
                    throw new InvalidOperationException("Deleting changes from end is not allowed");
                }
            }

            return updatedChangeLog;
        }

        /// <summary>
        /// Appends changes to the log that takes local writes: the public log for a master, after
        /// the lock check, or the private log for a replica. It also records the changes under that
        /// log's key for the save, releases any public lock, and builds source map entries for
        /// Activities timelines. Null changes leave the timeline as is with an empty change map.
        /// </summary>
        private Timeline AddChanges(Timeline timeline, Change[] changes, IDictionary<int, string> sourceIdMap, out Dictionary<string, Change[]> changesToAddByChangeLogKey, out EntitySourceMapEntry[] entitySourceMapCreates, out EntitySourceMapEntry[] entitySourceMapUpdates)
        {
            changesToAddByChangeLogKey = new Dictionary<string, Change[]>();
            entitySourceMapCreates = null;
            entitySourceMapUpdates = null;

            if (changes == null)
            {
                return timeline;
            }

            string changeLogKey;
            RandomSequence continuesFrom;
            int entityId;

            if (timeline.PrivateChangeLog == null)
            {
                changeLogKey = timeline.PublicChangeLogKey;
                AssertPublicChangeLogLockKey(timeline, null);
                timeline = timeline.SetPublicChangeLog(timeline.PublicChangeLog.AddChanges(changes, null, 0));
            }
            else
            {
                changeLogKey = timeline.PrivateChangeLogKey;
                // A fresh private log bases itself on the public tip and seeds its entity ids from
                // the public log, so its new entity ids follow the public ones; a private log
                // already in use keeps its base and passes 0.
                if (timeline.PrivateChangeLog.ContinuesFrom == null && timeline.PrivateChangeLog.CommitedRange == null)
                {
                    continuesFrom = timeline.PublicChangeLog.CommitedRange?.To;
                    entityId = timeline.PublicChangeLog.EntityId;
                }
                else
                {
                    continuesFrom = timeline.PrivateChangeLog.ContinuesFrom;
                    entityId = 0;
                }

                timeline = timeline.SetPrivateChangeLog(timeline.PrivateChangeLog.AddChanges(changes, continuesFrom, entityId));
            }

            changesToAddByChangeLogKey.Add(changeLogKey, changes);

            // The public lock is released once local changes are added, whether they went to the
            // public or the private log.
            if (timeline.PublicChangeLog.ChangeLogLockKey != null)
            {
                timeline = timeline.SetPublicChangeLog(timeline.PublicChangeLog.UnlockChangeLog());
            }

            if (timeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
            {
                CreateEntitySourceMapCreatesAndUpdates(changes, sourceIdMap, out entitySourceMapCreates, out entitySourceMapUpdates);
            }

            return timeline;
        }

        private async Task<bool> TimelineContainsChangeAsync(Timeline timeline, RandomSequence changeId, CancellationToken cancellationToken)
        {
            return timeline != null && await FindChangeLogWithChangeIdAsync(timeline, changeId, cancellationToken).ConfigureAwait(false) != null;
        }

        /// <summary>
        /// Copies private changes into the public log in batches of up to 1000, saving and
        /// publishing each batch, until the private range is empty. One extra change is read to
        /// learn whether more remain and where they start; the private range then starts there,
        /// based on the last committed change. For example, 2500 private changes take three saves:
        /// 1000, 1000 and 500.
        /// </summary>
        private async Task<Timeline> MovePrivateChangesToPublicChangeLogAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            while (timeline.PrivateChangeLog?.CommitedRange != null)
            {
                var changesToCommit = await _timelineDatabase.GetChangesAsync(timeline.PrivateChangeLogKey, timeline.PrivateChangeLog.CommitedRange.From.Sequence, timeline.PrivateChangeLog.CommitedRange.To.Sequence, 1001, cancellationToken).ConfigureAwait(false);
                RandomSequence fromSequenceToKeep;

                if (changesToCommit.Length == 1001)
                {
                    fromSequenceToKeep = changesToCommit.Last().ChangeId;
                    changesToCommit = changesToCommit.Take(1000).ToArray();
                }
                else
                {
                    fromSequenceToKeep = null;
                }

                var updatedTimeline = timeline.SetPublicChangeLog(timeline.PublicChangeLog.AddChanges(changesToCommit, null, 0));
                var changesToAddByChangeLogKey = new Dictionary<string, Change[]> { [timeline.PublicChangeLogKey] = changesToCommit };

                updatedTimeline = updatedTimeline.SetPrivateChangeLog(fromSequenceToKeep == null ? timeline.PrivateChangeLog.SetCommitedRange(null, null) : timeline.PrivateChangeLog.SetCommitedRange(fromSequenceToKeep, timeline.PrivateChangeLog.CommitedRange.To, changesToCommit.Last().ChangeId));
                updatedTimeline = await SaveTimelineAsync(timeline, updatedTimeline, changesToAddByChangeLogKey, null, cancellationToken, null, null, true).ConfigureAwait(false);

                _timelineChangesSavedEventSubject.OnNext(new TimelineSavedEvent(timeline, updatedTimeline));
                timeline = updatedTimeline;
            }

            return timeline;
        }

        /// <summary>
        /// Applies property sets, then deletes, so a property named in both ends up deleted; null
        /// updates leave the timeline unchanged.
        /// </summary>
        private Timeline ApplyPropertyUpdates(Timeline timeline, TimelinePropertyUpdates propertyUpdates)
        {
            if (propertyUpdates == null)
            {
                return timeline;
            }

            timeline = propertyUpdates.Sets.Aggregate(timeline, (t, tp) => t.SetProperty(tp));
            timeline = propertyUpdates.Deletes.Aggregate(timeline, (t, pn) => t.DeleteProperty(pn));
            return timeline;
        }

        /// <summary>
        /// Yields the public log, the private log if present, then the undo logs;
        /// FindChangeLogWithChangeIdAsync relies on this order to check public before private and
        /// undo logs, and garbage collection uses it as the set of referenced logs. A null timeline
        /// yields nothing.
        /// </summary>
        private IEnumerable<ChangeLog> EnumerateTimelineChangeLogs(Timeline timeline)
        {
            if (timeline == null)
            {
                yield break;
            }

            if (timeline.PublicChangeLog != null)
            {
                yield return timeline.PublicChangeLog;
            }

            if (timeline.PrivateChangeLog != null)
            {
                yield return timeline.PrivateChangeLog;
            }

            foreach (var undoChangeLog in timeline.UndoChangeLogs)
            {
                yield return undoChangeLog;
            }
        }
    }
}
