/*
 * Turns tracker commands for creating, deleting and extending activities into change-log changes
 * for the tracked timelines. It also keeps per-timeline caches of recently written activities and
 * of the last committed timeline, so later batches can find and extend earlier activities. A
 * caller first calls LockAndGetTimelinesForUpdateAsync, which loads timeline keys, schemas and
 * document folder ids and locks the timelines. CreateChangesByTimelineKeyAsync then builds one
 * processing state per affected timeline, catches up on changes written elsewhere, and runs each
 * command against those states. CommitTimelineState afterwards records the timeline and folds the
 * written activity changes into the cache; InvalidateCache empties the lookups so the next lock
 * call reloads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.DocumentTracking;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Locking;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// State lives across calls: timeline keys and schemas are loaded once, and the activity and
    /// timeline caches are keyed by timeline key, so one instance must keep serving the same set of
    /// timelines.
    /// </summary>
    public class LocalStoreChangeGenerator
    {
        private readonly ITimelineService _timelineService;
        private readonly LocalStoreChangeFactory _changeFactory;
        private readonly TimelineLockService _timelineLockService;
        private readonly TrackerTimelineService _trackerTimelineService;

        /// <summary>
        /// Maps a schema type name such as "ManicTime/Documents" to its timeline key. An empty map
        /// is the signal for EnsureTimelinesExistAsync to load the timelines again.
        /// </summary>
        private readonly Dictionary<string, string> _timelineKeyByTimelineType
            = new Dictionary<string, string>();
        /// <summary>
        /// Entity ids of the Website and File folders in the documents timeline, looked up with
        /// case-insensitive keys. They become the parent group ids of new document groups and are
        /// filled once, when the map is empty.
        /// </summary>
        private readonly Dictionary<string, int> FolderIdsByFolderKeys =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Schemas in the same order as the timelines returned by the tracker service. Until the
        /// first ensure call this array is empty, so CreateChangesByTimelineKeyAsync would select
        /// no timelines.
        /// </summary>
        private ChangeLogSchema[] _trackedSchemas = new ChangeLogSchema[0];

        /// <summary>
        /// Per timeline key, an LRU of up to 100 recently written activities keyed by activity
        /// Guid. Each entry holds the activity's last change and its group key, and delete and
        /// update commands look here for the change they act on.
        /// </summary>
        private readonly Dictionary<string, LruCache<Guid, CachedActivity>> _activityCache
            = new Dictionary<string, LruCache<Guid, CachedActivity>>();

        /// <summary>
        /// The timeline object last passed to CommitTimelineState, per key. Its last change id is
        /// compared with the incoming timeline's to detect changes written since that commit.
        /// </summary>
        private readonly Dictionary<string, Timeline> _timelineCache = new Dictionary<string, Timeline>();

        public LocalStoreChangeGenerator(
            ITimelineService timelineService,
            LocalStoreChangeFactory changeFactory,
            TimelineLockService timelineLockService,
            ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting.TrackerTimelineService trackerTimelineService)
        {
            _timelineService = timelineService;
            _changeFactory = changeFactory;
            _timelineLockService = timelineLockService;
            _trackerTimelineService = trackerTimelineService;
        }

        /// <summary>
        /// Order matters here. The folder lookup reads the documents timeline key from
        /// _timelineKeyByTimelineType, so timelines must be ensured first, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalStoreChangeGenerator.LockAndGetTimelinesForUpdateAsync"))
            {
                await EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);
                await EnsureDocumentTimelineFoldersExistAsync(cancellationToken).ConfigureAwait(false);
                // Every tracked timeline is locked, whichever command type the later batch will
                // use.
                var timelineKeys = _timelineKeyByTimelineType.Values.ToArray();

                // Lock acquisition is given a five-second timeout along with the caller's
                // cancellation token.
                return await _timelineLockService.LockAndGetTimelinesForUpdateAsync(
                    timelineKeys, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task EnsureDocumentTimelineFoldersExistAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalStoreChangeGenerator.EnsureDocumentTimelineFoldersExist"))
            {
                // Both folders must already exist in the documents timeline; this method only
                // reads their ids and throws when either is missing.
                if (FolderIdsByFolderKeys.Count == 0)
                {
                    var documentTimelineKey = _timelineKeyByTimelineType["ManicTime/Documents"];

                    var websiteFolderId = await _timelineService.GetEntityIdByEntityKeyAsync(
                        documentTimelineKey,
                        EntityTypes.Folder,
                        DocumentTypes.WebSite,
                        cancellationToken).ConfigureAwait(false);
                    if (!websiteFolderId.HasValue)
                        throw new Exception("Website folder is not created.");

                    var fileFolderId = await _timelineService.GetEntityIdByEntityKeyAsync(
                        documentTimelineKey,
                        EntityTypes.Folder,
                        DocumentTypes.File,
                        cancellationToken).ConfigureAwait(false);
                    if (!fileFolderId.HasValue)
                        throw new Exception("File folder is not created.");

                    // Both ids are added only after both lookups succeed. If the File folder
                    // lookup fails, the map stays empty and the next call retries both lookups.
                    FolderIdsByFolderKeys.Add(DocumentTypes.WebSite, websiteFolderId.Value);
                    FolderIdsByFolderKeys.Add(DocumentTypes.File, fileFolderId.Value);
                }
            }
        }

        private async Task EnsureTimelinesExistAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalStoreChangeGenerator.EnsureTimelinesExistAsync"))
            {
                // Runs on the first call and again after InvalidateCache has emptied the map.
                if (_timelineKeyByTimelineType.Count == 0)
                {
                    var timelines = await _trackerTimelineService.EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);
                    // The loop below pairs schemas[i] with timelines[i], so it relies on the array
                    // keeping the service's order. A duplicate type name or timeline key would
                    // make Add throw.
                    _trackedSchemas = timelines.Select(t => t.Schema).ToArray();

                    for (int i = 0; i < _trackedSchemas.Length; i++)
                    {
                        var timelineKey = timelines[i].TimelineKey;
                        _timelineKeyByTimelineType.Add(_trackedSchemas[i].Type.Name, timelineKey);
                        _activityCache.Add(timelineKey, new LruCache<Guid, CachedActivity>(100));
                    }
                }
            }
        }

        /// <summary>
        /// Builds fresh processing states for the timelines the command type touches, replays
        /// external changes if needed, applies the commands, and then updates cached activities
        /// from the resulting changes. It returns only states that gained changes; the caller
        /// writes those and then passes each one to CommitTimelineState.
        /// </summary>
        public async Task<LocalStoreChangeGeneratorTimelineState[]> CreateChangesByTimelineKeyAsync(
            Timeline[] timelines,
            TimelineCommandType timelineCommandType,
            IEnumerable<object> commands,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalStoreChangeGenerator.CreateChangesByTimelineKey"))
            {
                // ConfirmedApplicationsUpdate batches write to the Applications and Documents
                // timelines; every other command type writes only to ComputerUsage.
                var timelineTypes = timelineCommandType == TimelineCommandType.ConfirmedApplicationsUpdate
                    ? new[] { "ManicTime/Applications", "ManicTime/Documents" }
                    : new[] { "ManicTime/ComputerUsage" };

                var stateByTimelineType = new Dictionary<string, LocalStoreProcessingTimelineState>();

                // Selects tracked schemas of the wanted types, maps them to keys and finds each
                // key's timeline in the argument. Single throws if a tracked timeline is missing
                // from the argument or appears twice, and the result follows _trackedSchemas
                // order.
                var trackedTimelines = _trackedSchemas
                    .Where(t => timelineTypes.Contains(t.Type.Name))
                    .Select(s => _timelineKeyByTimelineType[s.Type.Name])
                    .Select(k => timelines.Single(t => t.TimelineKey == k))
                    .ToArray();
                foreach (var timeline in trackedTimelines)
                {
                    var timelineState = new LocalStoreProcessingTimelineState(timeline);
                    stateByTimelineType.Add(timeline.Schema.Type.Name, timelineState);

                    // No cached timeline means no earlier commit for this key, so there is nothing
                    // to reconcile. CommitTimelineState sets the timeline cache and fills the
                    // activity cache together, and InvalidateCache clears both.
                    var cachedTimeline = _timelineCache.GetValueOrDefault(timeline.TimelineKey);

                    // A differing last change id means the timeline was written to since our
                    // commit, for example from another client. Those changes are loaded into
                    // timelineState before any command runs.
                    if (cachedTimeline != null &&
                        !Equals(timeline.GetLastChangeId(), cachedTimeline.GetLastChangeId()))
                    {
                        await RefreshTimelineCacheAsync(
                            cachedTimeline, timeline, timelineState, cancellationToken).ConfigureAwait(false);
                    }
                }

                // Commands run one at a time, so change and entity ids are handed out in command
                // order across the batch.
                foreach (var command in commands)
                    await ProcessCommandAsync(command, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false);

                // Cached activities whose entity now has a newer change in the state are brought
                // up to date: a delete evicts the entry, and any other change replaces the stored
                // change and group.
                foreach (var timeline in trackedTimelines)
                {
                    var timelineState = stateByTimelineType[timeline.Schema.Type.Name];
                    var activityCache = _activityCache[timeline.TimelineKey];
                    // Keyed by the cached change's entity id, which lets changes in the state,
                    // known only by entity id, be matched back to the Guid key of the LRU.
                    var cachedActivitiesById = activityCache.GetAll().ToDictionary(kv => kv.Value.Change.EntityId);

                    timelineState.GetLastActivityChanges()
                        .Where(c => cachedActivitiesById.ContainsKey(c.EntityId))
                        .Each(c =>
                        {
                            var cachedActivityKeyValue = cachedActivitiesById[c.EntityId];
                            if (c.ChangeType == ChangeType.Delete)
                            {
                                activityCache.Remove(cachedActivityKeyValue.Key);
                            }
                            else
                            {
                                // The group key comes from the state's entity-key map for the
                                // change's groupId. When the state does not know that group, the
                                // cast yields null and the previously cached group key is kept.
                                var groupKey = (string) timelineState.GetEntityKeyByEntityId(
                                    c.NewValues.GetValue<int>("groupId"));
                                activityCache[cachedActivityKeyValue.Key] = new CachedActivity(
                                    c, groupKey ?? cachedActivityKeyValue.Value.GroupKey);
                            }
                        });
                }

                // Each returned state carries the last change id and entity id from before the
                // update, the new changes, and the entity-id-to-key map that CommitTimelineState
                // needs.
                return stateByTimelineType.Values
                    .Where(s => s.ContainsChanges)
                    .Select(
                        s =>
                        new LocalStoreChangeGeneratorTimelineState(
                            s.TimelineKey,
                            s.LastChangeIdBeforeUpdate,
                            s.LastEntityIdBeforeUpdate,
                            s.GetChanges(),
                            s.GetEntityKeysByEntityIds())).ToArray();
            }
        }

        /// <summary>
        /// Reads the change log after the cached point in pages and records, in timelineState, the
        /// newest change for relevant activities and every group change. This lets later commands
        /// act on what is actually stored rather than on the stale cache.
        /// </summary>
        private async Task RefreshTimelineCacheAsync(
            Timeline cachedTimeline, Timeline timeline, LocalStoreProcessingTimelineState timelineState, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LocalStoreChangeGenerator.RefreshTimelineCache"))
            {
                // Repeats the caller's check, so calling this when nothing changed reads nothing.
                if (Equals(cachedTimeline.GetLastChangeId(), timeline.GetLastChangeId()))
                {
                    return;
                }

                var timelineActivityCache = _activityCache[timeline.TimelineKey];
                // Snapshot of cached activities by entity id with their time intervals, taken
                // before the stale marking below changes the LRU entries.
                var cachedActivitiesById = timelineActivityCache.GetAll().ToDictionary(
                    kv => kv.Value.Change.EntityId,
                    kv => Tuple.Create(kv.Value, kv.Value.Change.NewValues.GetActivityTimeInterval()));

                // The cached point counts as shared history when it has no last change id, has no
                // private change log key, has the same private key as the current timeline, or the
                // service reports that the timeline contains the cached last change. The service
                // query runs only when the cheap checks fail.
                var isCacheCommon = cachedTimeline.GetLastChangeId() == null ||
                                    cachedTimeline.PrivateChangeLogKey == null ||
                                    cachedTimeline.PrivateChangeLogKey == timeline.PrivateChangeLogKey ||
                                    await _timelineService.TimelineContainsChangeAsync(
                                        timeline.TimelineKey, cachedTimeline.GetLastChangeId(), cancellationToken).ConfigureAwait(false);

                RandomSequence continueChangeId;
                // On shared history, reading resumes right after the cached last change. Otherwise
                // it resumes from ContinuesFrom of the cached private change log, and cached
                // activities at or past that point are marked stale.
                if (isCacheCommon)
                {
                    continueChangeId = cachedTimeline.GetLastChangeId();
                }
                else
                {
                    continueChangeId = cachedTimeline.PrivateChangeLog.ContinuesFrom;
                    var activityCache = _activityCache[timeline.TimelineKey];
                    foreach (var kv in activityCache.GetAll())
                    {
                        // Example: with ContinuesFrom at sequence 50, a cached change at 48 stays
                        // as it is while ones at 50 and 53 become stale. A null ContinuesFrom
                        // marks every entry stale.
                        activityCache[kv.Key] = continueChangeId == null || kv.Value.Change.ChangeId.Sequence >= continueChangeId.Sequence
                            ? kv.Value.SetStale()
                            : kv.Value;
                    }
                }

                // Pages of at most 1000 changes are read until a page is empty or its last change
                // id equals the timeline's last change id reported with that page.
                while (true)
                {
                    var changes = await _timelineService.GetNewChangesAsync(timeline.TimelineKey, continueChangeId, 1000, cancellationToken).ConfigureAwait(false);
                    if (changes.Changes.Any() == false)
                        break;

                    // Keeps only the newest change per activity in the page, via reverse, group
                    // and first. An activity is recorded if its cached entry is not stale or if
                    // its interval intersects the local times of any cached activity. An uncached
                    // activity makes the null-conditional yield null rather than false, so only
                    // the intersection test can keep it.
                    changes.Changes
                        .Where(c => c.EntityType == EntityTypes.Activity)
                        .Reverse()
                        .GroupBy(c => c.EntityId)
                        .Select(g => g.First())
                        .Select(c => new { Change = c, TimeInterval = c.NewValues.GetActivityTimeInterval(), CachedActivity = cachedActivitiesById.GetValueOrDefault(c.EntityId)?.Item1 })
                        .Where(x => x.CachedActivity?.IsStale == false || cachedActivitiesById.Values.Any(ca => ca.Item2.LocalTimesIntersectWith(x.TimeInterval)))
                        .Each(x => { timelineState.SetLastChangeByActivityId(x.Change.EntityId, x.Change); });

                    // Group changes update the state's key-to-change map. A key rename clears the
                    // old key, sets the new one, and a delete maps its key to null.
                    changes.Changes.Where(c => c.EntityType == EntityTypes.Group).Each(
                        c =>
                            {
                                if (c.ChangeType == ChangeType.Create)
                                {
                                    timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), c);
                                }
                                else if (c.ChangeType == ChangeType.Update)
                                {
                                    if (c.OldValues.ContainsKey("key"))
                                        timelineState.SetGroupChange(c.OldValues.GetValue<string>("key"), null);

                                    timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), c);
                                }
                                else if (c.ChangeType == ChangeType.Delete)
                                {
                                    timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), null);
                                }
                            });

                    // The next page starts after the last change of this page.
                    continueChangeId = changes.Changes.Last().ChangeId;
                    if (continueChangeId.Equals(changes.Timeline.GetLastChangeId()))
                        break;
                }
            }
        }

        /// <summary>
        /// Call after the state's changes are written. It stores the timeline so the next batch can
        /// detect foreign writes, and applies the written activity changes to the LRU.
        /// </summary>
        public void CommitTimelineState(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
        {
            _timelineCache[timeline.TimelineKey] = timeline;
            var activityCache = _activityCache[timeline.TimelineKey];

            foreach (var change in timelineState.Changes.Where(c => c.EntityType == EntityTypes.Activity))
            {
                // The state's entity-key map must hold a Guid for every activity entity id and a
                // string for its group id; otherwise the lookups or casts throw.
                var activityKey = (Guid)timelineState.EntityKeyByEntityId[change.EntityId];
                switch (change.ChangeType)
                {
                    case ChangeType.Create:
                    case ChangeType.Update:
                        {
                            var groupKey = (string)timelineState.EntityKeyByEntityId[change.NewValues.GetValue<int>("groupId")];
                            activityCache[activityKey] = new CachedActivity(change, groupKey);
                        }
                        break;
                    case ChangeType.Delete:
                        activityCache.Remove(activityKey);
                        break;
                    // Any change type other than create, update or delete throws.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Each handler returns false when its cast gives null, so the first handler of the
        /// matching type takes the command. Commands of any other type are ignored.
        /// </summary>
        private async Task ProcessCommandAsync(object command, string[] timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (await ProcessCreateActivityEventAsync(command as CreateActivity, stateByTimelineType, cancellationToken).ConfigureAwait(false))
                return;

            if (await ProcessDeleteActivityEventAsync(command as DeleteActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false))
                return;

            if (await ProcessUpdateActivityTimeAsync(command as UpdateActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false))
                return;
        }

        /// <summary>
        /// Creates one activity change per timeline detail of the activity, creating or refreshing
        /// the activity's group first.
        /// </summary>
        private async Task<bool> ProcessCreateActivityEventAsync(
            CreateActivity createActivity, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (createActivity == null)
                return false;

            Change applicationChange = null;

            // OrderBy is stable and puts the Applications detail first. Its change therefore
            // exists before the Documents change, which takes the application activity's entity
            // id. Without an Applications detail that id is null.
            foreach (var activityTimelineDetails in createActivity.Activity.TimelineDetails.OrderBy(
                    t => t.TimelineType == "ManicTime/Applications" ? 0 : 1))
            {
                // A null Group is skipped here, but the lookup below still needs the GroupKey to
                // resolve, from the state or the service, or it throws.
                await CreateGroupIfNotExistsAsync(activityTimelineDetails.Group, stateByTimelineType, cancellationToken).ConfigureAwait(false);

                var timelineState = stateByTimelineType[activityTimelineDetails.TimelineType];
                var group = await GetGroupChangeAsync(
                    timelineState, activityTimelineDetails.GroupKey, cancellationToken).ConfigureAwait(false);
                if (@group == null)
                {
                    throw new Exception($"Unknown group. TimelineKey: {timelineState.TimelineKey}; GroupKey: {activityTimelineDetails.GroupKey}");
                }

                // Each change receives a fresh change id and entity id from the state. The boolean
                // argument is true for Applications and Documents activities, and for
                // ComputerUsage only when the group key is "ManicTime/Active".
                var change = _changeFactory.CreateActivityChange(
                    timelineState.TimelineSchema,
                    timelineState.UpdateLastChangeId(),
                    timelineState.UpdateLastEntityId(),
                    activityTimelineDetails.TimelineType == "ManicTime/Documents" ? applicationChange?.EntityId : null,
                    activityTimelineDetails.Name,
                    group.EntityId,
                    activityTimelineDetails.TimelineType != "ManicTime/ComputerUsage" ||
                    activityTimelineDetails.GroupKey == "ManicTime/Active",
                    createActivity.Activity.StartTime,
                    createActivity.Activity.EndTime,
                    createActivity.Activity.RemoteClientAddress);

                if (activityTimelineDetails.TimelineType == "ManicTime/Applications")
                {
                    applicationChange = change;
                }

                timelineState.AddChange(change, createActivity.Activity.Key);
            }

            return true;
        }

        /// <summary>
        /// Looks the group up in the state and then the service. An existing group may get an
        /// update; otherwise a create change is built for an Applications or Documents group, and
        /// any other timeline type throws.
        /// </summary>
        private async Task CreateGroupIfNotExistsAsync(
            TimelineGroup group,
            Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType,
            CancellationToken cancellationToken)
        {
            if (group == null)
                return;

            LocalStoreProcessingTimelineState timelineState = stateByTimelineType[group.TimelineType];

            Change existingGroupChange = await GetGroupChangeAsync(
                timelineState, group.Key, cancellationToken).ConfigureAwait(false);
            if (existingGroupChange != null)
            {
                UpdateGroupIfChanged(existingGroupChange, group, timelineState);
                return;
            }

            Change groupChange;
            if (group.TimelineType == "ManicTime/Applications")
            {
                groupChange = _changeFactory.CreateApplicationGroupChange(
                    timelineState.TimelineSchema,
                    timelineState.UpdateLastChangeId(),
                    timelineState.UpdateLastEntityId(),
                    name: group.Name,
                    color: group.Color.ToRgbString(),
                    localOnly: null,
                    icon16: group.Icon16,
                    icon32: group.Icon32,
                    parentGroupId:  null,
                    key: group.Key,
                    executablePath: group.FileName,
                    company: group.Company,
                    folderPath: group.FullPath,
                    description: group.Description);
            }
            else if (group.TimelineType == "ManicTime/Documents")
            {
                // A null GroupType, or a GroupType that maps to a null folder key, gives the group
                // no parent. Otherwise the parent is read from FolderIdsByFolderKeys.
                var documentFolderKey = group.GroupType == null ? null : DocumentFolderKeyMapper.Get(group.GroupType);
                groupChange = _changeFactory.CreateDocumentGroupChange(
                    timelineState.UpdateLastChangeId(),
                    timelineState.UpdateLastEntityId(),
                    name: group.Name,
                    color: group.Color.ToRgbString(),
                    localOnly: null,
                    icon16: group.Icon16,
                    icon32: group.Icon32,
                    parentGroupId: documentFolderKey == null ? (int?) null :  FolderIdsByFolderKeys.GetValueOrDefault(documentFolderKey),
                    key: group.Key,
                    folderKey: group.GroupType,
                    fileName: group.FullPath);
            }
            else
            {
                throw new InvalidOperationException("Unknown timeline type: " + group.TimelineType);
            }

            timelineState.AddChange(groupChange, group.Key);
        }

        /// <summary>
        /// Only Applications groups are compared. A non-null icon16 that differs from the stored
        /// one replaces color, icon16 and icon32, and a different name replaces name.
        /// </summary>
        private void UpdateGroupIfChanged(Change existingGroupChange, TimelineGroup group, LocalStoreProcessingTimelineState timelineState)
        {
            var existingValues = existingGroupChange.NewValues;
            var newValues = existingValues;

            //icon cache has priority over the cached database group icons to support more recent updates to groupname -> icon mappings
            if (group.TimelineType == "ManicTime/Applications")
            {
                if (group.Icon16 != null && !@group.Icon16.IsEqualTo(existingValues.GetValueOrDefault<byte[]>("icon16")))
                {
                    newValues = newValues.AddOrReplaceWith(EntityValues.CreateNonNullValues(
                        new KeyValuePair<string, object>("color", group.Color.ToRgbString()),
                        new KeyValuePair<string, object>("icon16", group.Icon16),
                        new KeyValuePair<string, object>("icon32", group.Icon32)));
                }

                if (existingValues.GetValueOrDefault<string>("name") != group.Name)
                {
                    newValues = newValues.AddOrReplaceWith(EntityValues.CreateNonNullValues(
                        new KeyValuePair<string, object>("name", group.Name)));
                }
            }

            // When neither branch runs, newValues is still the same object as existingValues, so
            // no update change is added.
            if (newValues != existingValues)
            {
                // The update reuses the existing group entity and takes only a new change id.
                var updatedGroupChange = existingGroupChange.CreateUpdate(timelineState.UpdateLastChangeId(), newValues);
                timelineState.AddChange(updatedGroupChange, group.Key);
                return;
            }
        }

        /// <summary>
        /// For each timeline in the batch, emits a delete for the activity if the LRU knows it;
        /// uncached activities are silently skipped. It returns true for any delete command.
        /// </summary>
        private async Task<bool> ProcessDeleteActivityEventAsync(
            DeleteActivity deleteActivity,
            IEnumerable<string> timelineTypes,
            Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType,
            CancellationToken cancellationToken)
        {
            if (deleteActivity == null)
                return false;

            foreach (var timelineType in timelineTypes)
            {
                var timelineState = stateByTimelineType[timelineType];
                var cachedActivity = _activityCache[timelineState.TimelineKey].GetValueOrDefault(deleteActivity.ActivityKey);
                if (cachedActivity != null)
                {
                    // The newest change the state holds for this entity wins over the cached
                    // change, for example one loaded by RefreshTimelineCacheAsync.
                    var change = timelineState.GetLastChangeByActivityId(cachedActivity.Change.EntityId) ?? cachedActivity.Change;

                    // That change is read back from the service by id, and one already of type
                    // delete produces no new delete.
                    Change changeToDelete = (await _timelineService.GetChangesAsync(
                        timelineState.TimelineKey,
                        new[] { change.ChangeId },
                        cancellationToken).ConfigureAwait(false)).Changes.FirstOrDefault(
                            c => c.ChangeType != ChangeType.Delete);

                    if (changeToDelete != null)
                    {
                        var deleteChange = changeToDelete.CreateDelete(timelineState.UpdateLastChangeId());
                        timelineState.AddChange(deleteChange, deleteActivity.ActivityKey);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Extends or moves a cached activity's interval on each timeline of the batch. It returns
        /// true when handled, and also for an update carrying neither time, so no other handler
        /// looks at it.
        /// </summary>
        private async Task<bool> ProcessUpdateActivityTimeAsync(
            UpdateActivity updateActivity,
            IEnumerable<string> timelineTypes,
            Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType,
            CancellationToken cancellationToken)
        {
            if (updateActivity != null && (updateActivity.StartTime != null || updateActivity.EndTime != null))
            {
                foreach (var timelineType in timelineTypes)
                {
                    var timelineState = stateByTimelineType[timelineType];
                    var cachedActivity = _activityCache[timelineState.TimelineKey].GetValueOrDefault(updateActivity.ActivityKey);
                    // This is the interval of the cached change and is null when the activity is
                    // not cached.
                    var timeInterval = cachedActivity?.Change.NewValues.GetActivityTimeInterval();

                    if (cachedActivity != null)
                    {
                        // A stale cache entry ignores the state's newest change, so only the
                        // search branches below can find a match for it.
                        Change changeToUpdate = cachedActivity.IsStale
                            ? null
                            : timelineState.GetLastChangeByActivityId(cachedActivity.Change.EntityId);

                        // The cached group key must resolve to a group, or the update throws.
                        int? groupId = (await GetGroupChangeAsync(
                                timelineState, cachedActivity.GroupKey, cancellationToken).ConfigureAwait(false))?.EntityId;
                        if (groupId == null)
                            throw new InvalidOperationException($"Group not found for key '{cachedActivity.GroupKey}'.");

                        Change lastChange;

                        // The base change is picked here. A fresh entry with nothing newer uses
                        // its cached change, and a newer change equal to the cached one in group,
                        // interval and other values is used as is. Otherwise the newest equal
                        // change in the state is searched for, and that search may find nothing.
                        if (changeToUpdate == null && cachedActivity.IsStale == false)
                        {
                            lastChange = cachedActivity.Change;
                        }
                        else if (changeToUpdate != null && AreChangeActivitiesEqual(
                            cachedActivity.Change,
                            changeToUpdate,
                            groupId.Value,
                            timeInterval.Start,
                            timeInterval.End))
                        {
                            lastChange = changeToUpdate;
                        }
                        else
                        {
                            lastChange = FindActivityChange(
                                timelineState.GetLastActivityChanges(),
                                cachedActivity.Change,
                                groupId.Value,
                                timeInterval.Start,
                                timeInterval.End);
                        }

                        if (lastChange != null)
                        {
                            var lastTimeInterval = ActivityTimeInterval.Get(lastChange.NewValues);
                            // A deleted base is only extended: when just EndTime is given and it
                            // passes the deleted end, a new activity with a new entity id covers
                            // the gap. Example: deleted 10:00–10:05 with new end 10:07 gives a new
                            // 10:05–10:07. Start changes are dropped.
                            if (lastChange.ChangeType == ChangeType.Delete)
                            {
                                if (updateActivity.StartTime == null && updateActivity.EndTime != null &&
                                    updateActivity.EndTime > lastTimeInterval.End)
                                {
                                    // CreateValidOrNull returns null when it rejects the pair, and
                                    // that is turned into an exception carrying both intervals.
                                    var newTimeInterval = ActivityTimeInterval.CreateValidOrNull(lastTimeInterval.End, updateActivity.EndTime.Value);
                                    if (newTimeInterval == null)
                                    {
                                        throw new InvalidOperationException(
                                            "Invalid time interval: " +
                                            $"({lastTimeInterval.Start} - {lastTimeInterval.End}), " +
                                            $"({updateActivity.StartTime} - {updateActivity.EndTime})");
                                    }

                                    var updateValues = new EntityValues(newTimeInterval.CreateFieldValue());

                                    var updatedChange = Change.CreateNew(timelineState.UpdateLastChangeId(),
                                        EntityTypes.Activity,
                                        timelineState.UpdateLastEntityId(),
                                        lastChange.NewValues.AddOrReplaceWith(updateValues));

                                    timelineState.AddChange(updatedChange, updateActivity.ActivityKey);
                                }
                            }
                            else
                            {
                                // Only the supplied bounds replace the old ones. Example:
                                // 10:00–10:05 with EndTime 10:08 becomes 10:00–10:08.
                                var newTimeInterval = ActivityTimeInterval.CreateValidOrNull(
                                    updateActivity.StartTime ?? lastTimeInterval.Start,
                                    updateActivity.EndTime ?? lastTimeInterval.End);

                                if (newTimeInterval == null)
                                {
                                    throw new InvalidOperationException(
                                        "Invalid time interval: " +
                                        $"({lastTimeInterval.Start} - {lastTimeInterval.End}), " +
                                        $"({updateActivity.StartTime} - {updateActivity.EndTime})");
                                }

                                var updateValues = new EntityValues(newTimeInterval.CreateFieldValue());

                                // A null result from CreateUpdate adds nothing.
                                var updatedChange = lastChange.CreateUpdate(
                                    () => timelineState.UpdateLastChangeId(),
                                    lastChange.NewValues.AddOrReplaceWith(updateValues));

                                if (updatedChange != null)
                                {
                                    timelineState.AddChange(updatedChange, updateActivity.ActivityKey);
                                }
                            }
                        }
                        else
                        {
                            // With no base change, only an end extension past the cached end is
                            // handled. A reference change is taken: the newer change, or the
                            // newest state change equal to the cached one that ends at the cached
                            // end, with its start ignored.
                            if (updateActivity.StartTime == null && updateActivity.EndTime != null &&
                                updateActivity.EndTime > timeInterval.End)
                            {
                                var beforeChange = changeToUpdate ?? FindActivityChange(
                                    timelineState.GetLastActivityChanges(),
                                    cachedActivity.Change,
                                    groupId.Value,
                                    start: null,
                                    end: timeInterval.End);
                                var beforeTimeInterval = beforeChange?.NewValues.GetActivityTimeInterval();

                                // When there is no reference change, it is a delete, or it ends
                                // locally before the cached end, a new activity from the cached
                                // end to the new end is created. Example: cached 10:00–10:05,
                                // reference ending 10:03, EndTime 10:08 gives a new 10:05–10:08.
                                if (beforeChange == null ||
                                    beforeChange.ChangeType == ChangeType.Delete ||
                                    beforeTimeInterval.EndLocal < timeInterval.EndLocal)
                                {
                                    var newTimeInterval = ActivityTimeInterval.CreateValidOrNull(
                                        timeInterval.End,
                                        updateActivity.EndTime.Value);
                                    if (newTimeInterval == null)
                                    {
                                        throw new InvalidOperationException(
                                            "Invalid time interval: " +
                                            $"({timeInterval.Start} - {timeInterval.End}), " +
                                            $"({updateActivity.StartTime} - {updateActivity.EndTime})");
                                    }

                                    var updateValues = new EntityValues(newTimeInterval.CreateFieldValue());

                                    var updatedChange = Change.CreateNew(timelineState.UpdateLastChangeId(),
                                        EntityTypes.Activity,
                                        timelineState.UpdateLastEntityId(),
                                        cachedActivity.Change.NewValues.AddOrReplaceWith(updateValues));

                                    timelineState.AddChange(updatedChange, updateActivity.ActivityKey);
                                }
                                else if (beforeTimeInterval.EndLocal.Equals(timeInterval.EndLocal))
                                {
                                    var newTimeInterval = ActivityTimeInterval.CreateValidOrNull(
                                        beforeTimeInterval.Start,
                                        updateActivity.EndTime.Value);

                                    if (newTimeInterval == null)
                                    {
                                        throw new InvalidOperationException(
                                            "Invalid time interval: " +
                                            $"({timeInterval.Start} - {timeInterval.End}), " +
                                            $"({beforeTimeInterval.Start} - {beforeTimeInterval.End})");
                                    }

                                    var updateValues = new EntityValues(newTimeInterval.CreateFieldValue());
                                    Change updatedChange = beforeChange.CreateUpdate(() => timelineState.UpdateLastChangeId(), beforeChange.NewValues.AddOrReplaceWith(updateValues));

                                    if (updatedChange != null)
                                    {
                                        timelineState.AddChange(updatedChange, updateActivity.ActivityKey);
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }

            return updateActivity != null;
        }

        /// <summary>
        /// Searches newest first and returns the latest activity change that matches the cached
        /// change.
        /// </summary>
        private Change FindActivityChange(IEnumerable<Change> changes, Change cachedChange, int groupId, DateTimeOffset? start, DateTimeOffset? end)
        {
            return changes.Reverse().FirstOrDefault(
                c => c.EntityType == EntityTypes.Activity &&
                    AreChangeActivitiesEqual(cachedChange, c, groupId, start, end));
        }

        /// <summary>
        /// When given, start and end must equal the candidate's interval, and the candidate's
        /// groupId must equal groupId. Both changes need the same number of values, and every value
        /// other than the interval and groupId must be equal. Example: an activity renamed in
        /// between no longer matches.
        /// </summary>
        private bool AreChangeActivitiesEqual(Change oldChange, Change change, int groupId, DateTimeOffset? start, DateTimeOffset? end)
        {
            if (start.HasValue && change.NewValues.GetActivityTimeInterval().Start != start)
                return false;

            if (end.HasValue && change.NewValues.GetActivityTimeInterval().End != end)
                return false;

            if (change.NewValues.GetValue<int>("groupId") == groupId &&
                 change.NewValues.Count == oldChange.NewValues.Count &&
                 change.NewValues.All(
                     kv =>
                         kv.Key == ActivityTimeInterval.FieldName ||
                         kv.Key == "groupId" ||
                         oldChange.NewValues.ContainsKey(kv.Key)
                         && EntityValues.ValuesEqual(oldChange.NewValues[kv.Key], kv.Value)))
            {
                return true;
            }

            return false;
        }

        private async Task<Change> GetGroupChangeAsync(LocalStoreProcessingTimelineState timelineState, string groupKey, CancellationToken cancellationToken)
        {
            // The state is checked first. On a miss the service's last change for the group key is
            // fetched and stored in the state for the rest of the batch.
            if (timelineState.TryGetGroupChangeByGroupKey(groupKey, out var group) == false)
            {
                group = await _timelineService.GetLastChangeByEntityKeyAsync(
                            timelineState.TimelineKey, EntityTypes.Group, groupKey, cancellationToken).ConfigureAwait(false);
                timelineState.SetGroupChange(groupKey,group);
            }
            return group;
        }

        /// <summary>
        /// Clears timeline keys, activity caches and cached timelines. The next lock call then
        /// reloads the timelines and creates empty activity caches, and the next batch skips the
        /// refresh step.
        /// </summary>
        public void InvalidateCache()
        {
            _timelineKeyByTimelineType.Clear();
            _activityCache.Clear();
            _timelineCache.Clear();
        }
    }
}
