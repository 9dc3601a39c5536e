/*
 * Turns a batch of change-log entries into a report update for one timeline. CreateReportChanges
 * collapses the entries, in order, into create, update, delete and phantom-delete buckets keyed by
 * entity type and entity id. CreateEntityCacheAsync then builds folder, group and group-list
 * dictionaries for the state after and before the batch, loading referenced entities the batch
 * lacks from the report database. CreateGroupListCalculatedFieldsUpdatesAsync edits cached group
 * lists in place when group keys or names change, and CreateUpdate finally reads the buckets and
 * caches to fill a ReportUpdate, so the calls must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting.Generator
{
    internal class ReportGeneratorHelper
    {
        /// <summary>
        /// Folds the entries in sequence order, so an entity's later change is merged into whatever
        /// bucket its earlier changes left it in; the returned buckets therefore describe the net
        /// effect of the batch per entity.
        /// </summary>
        public static ReportChanges CreateReportChanges(IEnumerable<Change> entries)
        {
            using (Profiler.Task(nameof(CreateReportChanges)))
            {
                // Each bucket maps entity type to a dictionary of entity id to the merged
                // ReportChange.
                Dictionary<string, Dictionary<int, ReportChange>> createByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();
                Dictionary<string, Dictionary<int, ReportChange>> updateByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();
                Dictionary<string, Dictionary<int, ReportChange>> deleteByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();
                // Holds deletes of entities created earlier in the same batch; they are kept apart
                // from real deletes.
                Dictionary<string, Dictionary<int, ReportChange>> phantomDeleteByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();

                foreach (Change change in entries)
                {
                    switch (change.ChangeType)
                    {
                        case ChangeType.Create:
                            // Dictionary.Add throws ArgumentException if a second create arrives
                            // for a type and id still in the create bucket.
                            createByEntityTypeAndId.GetOrAdd(change.EntityType, _ => new Dictionary<int, ReportChange>()).Add(change.EntityId, new ReportChange(change));
                            break;

                        case ChangeType.Update:
                            // An update to an entity created in this batch is rewritten as a fresh
                            // create built from the update's new values and change id, so the
                            // entity stays a single create.
                            if (createByEntityTypeAndId.GetValueOrDefault(change.EntityType)?.GetValueOrDefault(change.EntityId) != null)
                            {
                                createByEntityTypeAndId[change.EntityType][change.EntityId] = new ReportChange(Change.CreateNew(change.ChangeId, change.EntityType, change.EntityId, change.NewValues));
                            }
                            else if (updateByEntityTypeAndId.GetValueOrDefault(change.EntityType)?.GetValueOrDefault(change.EntityId) is ReportChange x)
                            {
                                // A repeated update is merged into the existing entry through
                                // ReportChange.Update, and the result replaces that entry.
                                updateByEntityTypeAndId[change.EntityType][change.EntityId] = x.Update(change);
                            }
                            else
                            {
                                // First update for this entity in the batch; GetOrAdd creates the
                                // per-type dictionary when the type has no updates yet.
                                updateByEntityTypeAndId.GetOrAdd(change.EntityType, _ => new Dictionary<int, ReportChange>())[change.EntityId] = new ReportChange(
                                    change);
                            }

                            break;

                        case ChangeType.Delete:
                            // Remove returns true only when the entity was created in this batch,
                            // which also drops the create; the "== true" comparison covers the
                            // null result when the type has no creates at all.
                            if (createByEntityTypeAndId.GetValueOrDefault(change.EntityType)?.Remove(change.EntityId) == true)
                            {
                                // Add throws if the same created-then-deleted entity is deleted
                                // twice.
                                phantomDeleteByEntityTypeAndId.GetOrAdd(change.EntityType, _ => new Dictionary<int, ReportChange>()).Add(change.EntityId, new ReportChange(change));
                            }
                            else
                            {
                                Dictionary<int, ReportChange> deleteByEntityId = deleteByEntityTypeAndId.GetOrAdd(change.EntityType, _ => new Dictionary<int, ReportChange>());
                                // When the entity was only updated in this batch, the pending
                                // update is taken out of the update bucket and folded into the
                                // delete entry via ApplyOldState, carrying the delete's change id
                                // and type, so the entity is listed only as deleted.
                                if (updateByEntityTypeAndId.GetValueOrDefault(change.EntityType)?.GetValueOrDefault(change.EntityId) is ReportChange x)
                                {
                                    updateByEntityTypeAndId[change.EntityType].Remove(change.EntityId);
                                    deleteByEntityId.Add(change.EntityId, x.ApplyOldState(change.ChangeId, change.ChangeType));
                                }
                                else
                                {
                                    // Add throws if the same type and id are deleted twice in the
                                    // batch.
                                    deleteByEntityId.Add(change.EntityId, new ReportChange(change));
                                }
                            }

                            break;

                        default:
                            // Any other change type aborts the whole batch, and nothing built so
                            // far is returned.
                            throw new ArgumentOutOfRangeException(nameof(entries), change.ChangeType, "Invalid change type");
                    }
                }

                return new ReportChanges(
                    createByEntityTypeAndId: createByEntityTypeAndId,
                    updateByEntityTypeAndId: updateByEntityTypeAndId,
                    deleteByEntityTypeAndId: deleteByEntityTypeAndId,
                    phantomDeleteByEntityTypeAndId: phantomDeleteByEntityTypeAndId);
            }
        }

        /// <summary>
        /// Builds paired caches per entity kind: the plain cache holds the state after the batch
        /// (phantom deletes included) and the BeforeUpdate cache holds the old state of changes
        /// that carry one. Folders are built first because a group's type needs its folder's key,
        /// and groups before group lists because a list is built from its groups. Ids referenced by
        /// the changes but absent from them are fetched from the report database, and any id the
        /// database doesn't return raises InvalidOperationException.
        /// </summary>
        public static async Task<EntityCache> CreateEntityCacheAsync(
            ITimelineService timelineService,
            IEntityReportDatabase entityReportDatabase,
            Timeline timeline,
            ReportChanges reportChanges,
            ReportGroupType[] validReportGroupTypes,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateEntityCache"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                Dictionary<int, ReportFolder> folderCacheBeforeUpdate = new Dictionary<int, ReportFolder>();
                Dictionary<int, ReportFolder> folderCache = new Dictionary<int, ReportFolder>();
                Dictionary<int, ReportGroup> groupCacheBeforeUpdate = new Dictionary<int, ReportGroup>();
                Dictionary<int, ReportGroup> groupCache = new Dictionary<int, ReportGroup>();
                Dictionary<int, ReportGroupList> groupListCacheBeforeUpdate = new Dictionary<int, ReportGroupList>();
                Dictionary<int, ReportGroupList> groupListCache = new Dictionary<int, ReportGroupList>();

                // Yields the buckets in the order creates, updates, deletes, then phantom deletes
                // when asked; only the after-state caches ask for phantom deletes.
                IEnumerable<ReportChange> getChanges(string entityType, bool returnPhantomDeletes) =>
                    (reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(entityType)?.Values ?? Enumerable.Empty<ReportChange>())
                            .Concat(reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(entityType)?.Values ?? Enumerable.Empty<ReportChange>())
                            .Concat(reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(entityType)?.Values ?? Enumerable.Empty<ReportChange>())
                            .Concat((returnPhantomDeletes ? reportChanges.PhantomDeleteByEntityTypeAndId.GetValueOrDefault(entityType)?.Values : null) ?? Enumerable.Empty<ReportChange>());

                int[] unknownFolderIds;

                using (Profiler.Task("FolderCache"))
                {
                    // Add throws if one folder id shows up in more than one bucket, for example
                    // deleted after a create that was already re-created.
                    getChanges(EntityTypes.Folder, returnPhantomDeletes: true)
                        .Select(c => ReportEntityTranslator.CreateFolder(c.EntityId, c.LastChangeId, c.NewState))
                        .Each(f => folderCache.Add(f.FolderId, f));
                    // Only changes with an OldState feed the before-update cache.
                    getChanges(EntityTypes.Folder, returnPhantomDeletes: false)
                        .Where(c => c.OldState != null)
                        .Select(c => ReportEntityTranslator.CreateFolder(c.EntityId, c.LastChangeId, c.OldState))
                        .Each(f => folderCacheBeforeUpdate.Add(f.FolderId, f));

                    // Collects folder ids named by any group change's old or new state that the
                    // batch itself doesn't supply; e.g. a group moving from folderId 3 to 7 with
                    // only folder 7 changed yields [3].
                    unknownFolderIds = (from c in getChanges(EntityTypes.Group, returnPhantomDeletes: true)
                                        from id in new int?[]
                                            {
                                                c.OldState.GetValueOrDefault<int?>("folderId"),
                                                c.NewState.GetValueOrDefault<int?>("folderId"),
                                            }
                                            where id.HasValue
                                        select id.Value
                        ).Where(id => !folderCache.ContainsKey(id)).ToArray();

                    if (unknownFolderIds.Any())
                    {
                        // Folders are looked up by the timeline's publish key.
                        ReportFolder[] folders = await entityReportDatabase.GetFoldersAsync(timeline.PublishKey, unknownFolderIds, cancellationToken).ConfigureAwait(false);

                        // Except leaves the requested ids the database didn't return; e.g.
                        // requesting [3, 8] and getting only 3 yields [8] and an exception.
                        int[] missingFolderIds = unknownFolderIds.Except(folders.Select(f => f.FolderId)).ToArray();

                        if (missingFolderIds.Any())
                        {
                            throw new InvalidOperationException("Unknown folders: " + string.Join(", ", missingFolderIds));
                        }

                        // Loaded folders go only into the after-state cache; old-state lookups
                        // below fall back to it for folders the batch didn't touch.
                        folders.Each(f => folderCache.Add(f.FolderId, f));
                    }
                }

                // Binds the timeline and allowed group types once, leaving the folder lookup to
                // the caller so old states can resolve folders against the before-update cache.
                Func<EntityValues, Func<int, ReportFolder>, ReportGroupType> getGroupType =
                    (values, getFolder) =>
                        GetReportGroupType(timeline: timeline, state: values, getFolder: getFolder, validReportGroupTypes: validReportGroupTypes);

                using (Profiler.Task("GroupCache"))
                {
                    // Indexing folderCache throws KeyNotFoundException for an unknown folder id;
                    // the load above ensures every folder referenced by a group change is present.
                    getChanges(EntityTypes.Group, returnPhantomDeletes: true)
                        .Select(c => ReportEntityTranslator.CreateGroup(c.EntityId, c.LastChangeId, getGroupType(c.NewState, id => folderCache[id]), c.NewState))
                        .Each(g => groupCache.Add(g.GroupId, g));

                    // Old state prefers the folder as it was before the batch and falls back to
                    // the current one when that folder wasn't changed.
                    getChanges(EntityTypes.Group, returnPhantomDeletes: false)
                        .Where(c => c.OldState != null)
                        .Select(c => ReportEntityTranslator.CreateGroup(c.EntityId, c.LastChangeId, getGroupType(c.OldState, id => folderCacheBeforeUpdate.GetValueOrDefault(id) ?? folderCache[id]), c.OldState))
                        .Each(g => groupCacheBeforeUpdate.Add(g.GroupId, g));

                    // Gathers group ids named by activity changes (groupId, old and new) and by
                    // group-list changes (every id in the groupIds arrays), minus cached ones;
                    // e.g. activity groupId 5 and list groupIds [5, 9] with group 9 cached yields
                    // [5].
                    int[] unknownGroupIds = (
                        from c in getChanges(EntityTypes.Activity, returnPhantomDeletes: false)
                        from id in new int?[]
                            {
                                c.OldState.GetValueOrDefault<int?>("groupId"),
                                c.NewState.GetValueOrDefault<int?>("groupId")
                            }
                        where id.HasValue
                        select id.Value
                        ).Concat(from c in getChanges(EntityTypes.GroupList, returnPhantomDeletes: true)
                                 from id in (c.OldState.GetArrayOrDefault<int>("groupIds") ?? Enumerable.Empty<int>()).Concat(c.NewState.GetArrayOrDefault<int>("groupIds") ?? Enumerable.Empty<int>())
                                 select id
                        ).Where(id => !groupCache.ContainsKey(id)).Distinct().ToArray();

                    // Adds the loaded groups to the after-state cache, throwing if any id is not
                    // found.
                    await FillGroupCacheWithGroupsAsync(entityReportDatabase, timeline.PublishKey, unknownGroupIds, groupCache, cancellationToken).ConfigureAwait(false);
                }

                using (Profiler.Task("GroupListCache"))
                {
                    getChanges(EntityTypes.GroupList, returnPhantomDeletes: true)
                        .Select(c => ReportEntityTranslator.CreateGroupList(c.EntityId, c.LastChangeId, getGroupType(c.NewState, id => folderCache[id]), c.NewState, id =>
                        {
                            // A group list not ending in a delete resolves members from the
                            // after-state groups.
                            if (c.LastChangeType != ChangeType.Delete)
                            {
                                return groupCache[id];
                            }

                            // A deleted group list resolves members as they were before the batch
                            // where possible, falling back to the current group.
                            return groupCacheBeforeUpdate.GetValueOrDefault(id) ?? groupCache[id];
                        }))
                        .Each(gl => groupListCache.Add(gl.GroupListId, gl));

                    // The old-state list resolves its type and members entirely against
                    // before-update caches, with fallback to the current entries.
                    getChanges(EntityTypes.GroupList, returnPhantomDeletes: false)
                        .Where(c => c.OldState != null)
                        .Select(c => ReportEntityTranslator.CreateGroupList(c.EntityId, c.LastChangeId, getGroupType(c.OldState, id => folderCacheBeforeUpdate.GetValueOrDefault(id) ?? folderCache[id]), c.OldState, id => groupCacheBeforeUpdate.GetValueOrDefault(id) ?? groupCache[id]))
                        .Each(gl => groupListCacheBeforeUpdate.Add(gl.GroupListId, gl));

                    // The variable is reused here for group-list ids named by activity changes'
                    // groupListId, old and new, that aren't cached.
                    unknownFolderIds = (from c in getChanges(EntityTypes.Activity, returnPhantomDeletes: false)
                                        from id in new int?[]
                                            {
                                                c.OldState.GetValueOrDefault<int?>("groupListId"),
                                                c.NewState.GetValueOrDefault<int?>("groupListId")
                                            }
                                            where id.HasValue
                                        select id.Value
                    ).Distinct().Where(id => !groupListCache.ContainsKey(id)).ToArray();

                    if (unknownFolderIds.Any())
                    {
                        // Loads these group lists by publish key; any id not returned raises
                        // InvalidOperationException below.
                        ReportGroupList[] groupLists = await entityReportDatabase.GetGroupListsAsync(timeline.PublishKey, unknownFolderIds, cancellationToken).ConfigureAwait(false);

                        int[] missingGroupListIds = unknownFolderIds.Except(groupLists.Select(gl => gl.GroupListId)).ToArray();

                        if (missingGroupListIds.Any())
                        {
                            throw new InvalidOperationException("Unknown group lists: " + string.Join(", ", missingGroupListIds));
                        }

                        // Loaded lists go only into the after-state cache.
                        groupLists.Each(gl => groupListCache.Add(gl.GroupListId, gl));
                    }

                    // Source ids are filled only on the after-state caches, including entities
                    // just loaded from the database.
                    await FillEntitySourceIdsAsync(timelineService, timeline, folderCache, groupCache, groupListCache, cancellationToken).ConfigureAwait(false);

                    return new EntityCache(
                        folderCacheBeforeUpdate: folderCacheBeforeUpdate,
                        folderCache: folderCache,
                        groupCacheBeforeUpdate: groupCacheBeforeUpdate,
                        groupCache: groupCache,
                        groupListCacheBeforeUpdate: groupListCacheBeforeUpdate,
                        groupListCache: groupListCache);
                }
            }
        }

        /// <summary>
        /// Recomputes the comma-joined Key and Name of group lists whose member groups changed key
        /// or name, writing the new values straight into entityCache.GroupListCache. Returns one
        /// entry per changed list with its previous key; lists deleted in this batch are skipped.
        /// </summary>
        public static async Task<ReportGroupListCalculatedFieldsUpdate[]> CreateGroupListCalculatedFieldsUpdatesAsync(
            IEntityReportDatabase entityReportDatabase,
            Timeline timeline,
            ReportChanges reportChanges,
            EntityCache entityCache,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateGroupListCalculatedFieldsUpdates"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Only timelines whose schema type name matches the Tag schema's get these
                // updates; any other returns an empty array.
                if (timeline.Schema.Type.Name != Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemas.Tag.Type.Name)
                {
                    return new ReportGroupListCalculatedFieldsUpdate[0];
                }

                // Keeps updated groups whose key or name differ between old and new state; e.g.
                // key "a" to "b" with the same name qualifies, an update touching neither does
                // not. The result is null when the batch has no group updates.
                int[] updatedGroupIds = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Select(g => new
                {
                    OldKey = g.Value.OldState.GetValueOrDefault<string>("key"),
                    NewKey = g.Value.NewState.GetValueOrDefault<string>("key"),
                    OldName = g.Value.OldState.GetValueOrDefault<string>("name"),
                    NewName = g.Value.NewState.GetValueOrDefault<string>("name"),
                    Change = g.Value,
                }).Where(x => x.OldKey != x.NewKey || x.OldName != x.NewName).Select(g => g.Change.EntityId).ToArray();

                if (updatedGroupIds == null || !updatedGroupIds.Any())
                {
                    return new ReportGroupListCalculatedFieldsUpdate[0];
                }

                // Fetches every stored group list that contains at least one of the changed
                // groups.
                ReportGroupList[] groupLists = await entityReportDatabase.GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, updatedGroupIds, cancellationToken);

                // Members not yet cached are loaded so the CreateKey and CreateName lookups below
                // can index GroupCache directly.
                int[] unknownGroupIds = groupLists.SelectMany((ReportGroupList gl) => gl.GroupIds).Where(id => !entityCache.GroupCache.ContainsKey(id)).ToArray();
                await FillGroupCacheWithGroupsAsync(entityReportDatabase, timeline.PublishKey, unknownGroupIds, entityCache.GroupCache, cancellationToken).ConfigureAwait(false);

                bool IsGroupListDeleted(int groupListId)
                {
                    // Lists deleted in this batch are skipped since they won't be sent as updates.
                    return reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.ContainsKey(groupListId) ?? false;
                }

                Dictionary<int, string> oldKeys = new Dictionary<int, string>();
                foreach (ReportGroupList groupList in groupLists.Where(gl => !IsGroupListDeleted(gl.GroupListId)))
                {
                    ReportGroupList cachedGroupList;
                    // A list already cached keeps its in-batch state; otherwise the database copy
                    // is added so CreateUpdate can later find it by id.
                    if (!entityCache.GroupListCache.TryGetValue(groupList.GroupListId, out cachedGroupList))
                    {
                        cachedGroupList = groupList;
                        entityCache.GroupListCache.Add(groupList.GroupListId, groupList);
                    }
                    // Joins member values in GroupIds order; e.g. groups 1 and 2 with keys "x" and
                    // "y" give "x, y".
                    string key = CreateKey(id => entityCache.GroupCache[id], cachedGroupList.GroupIds);
                    string name = CreateName(id => entityCache.GroupCache[id], cachedGroupList.GroupIds);
                    // Only lists whose computed key or name differs are changed and reported.
                    if (cachedGroupList.Key != key || cachedGroupList.Name != name)
                    {
                        // The old key is captured before it is overwritten below.
                        oldKeys.Add(groupList.GroupListId, cachedGroupList.Key);

                        cachedGroupList.Key = key;
                        cachedGroupList.Name = name;
                        // KeyHash is recomputed from the new key so the three fields stay
                        // consistent.
                        cachedGroupList.KeyHash = ReportHelper.CreateKeyHash(key);
                    }
                }

                return oldKeys.Select(kv => new ReportGroupListCalculatedFieldsUpdate(groupListId: kv.Key, oldKey: kv.Value)).ToArray();
            }
        }

        /// <summary>
        /// Projects the buckets onto cached entities: creates and updates take the after-state
        /// objects from entityCache, deletes carry only ids, and phantom deletes are not sent.
        /// Group lists changed by calculated-field updates are appended to the updated lists. The
        /// timeline is sent as a create when no report timeline exists yet, otherwise as an update
        /// that is null when nothing changed.
        /// </summary>
        public static ReportUpdate CreateUpdate(
            Report report,
            ReportTimeline reportTimeline,
            Timeline timeline,
            ReportChanges reportChanges,
            EntityCache entityCache,
            ReportGroupListCalculatedFieldsUpdate[] groupListCalculatedFieldsUpdates,
            RandomSequence lastChangeId,
            ReportGroupType[] validReportGroupTypes)
        {
            ReportUpdate reportUpdate = new ReportUpdate
            {
                SubscriptionKey = report.SubscriptionKey,
                TimelineKey = report.TimelineKey,
                TimelinePublishKey = report.TimelinePublishKey,
                Timestamp = report.Timestamp,
                NewSubscriptionPosition = lastChangeId,
                EntityCache = entityCache,
                ExistingTimeline = reportTimeline,

                CreateFolders = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)?.Values.Select(v => entityCache.FolderCache[v.EntityId]).ToArray() ?? new ReportFolder[0],
                UpdateFolders = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)?.Values.Select(v => entityCache.FolderCache[v.EntityId]).ToArray() ?? new ReportFolder[0],
                DeleteFolderIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)?.Values.Select(v => v.EntityId).ToArray() ?? new int[0],

                CreateGroups = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Values.Select(v => entityCache.GroupCache[v.EntityId]).ToArray() ?? new ReportGroup[0],
                UpdateGroups = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Values.Select(v => entityCache.GroupCache[v.EntityId]).ToArray() ?? new ReportGroup[0],
                DeleteGroupIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Values.Select(v => v.EntityId).ToArray() ?? new int[0],

                CreateGroupLists = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.Values.Select(v => entityCache.GroupListCache[v.EntityId]).ToArray() ?? new ReportGroupList[0],
                UpdateGroupLists = (reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.Values.Select(v => entityCache.GroupListCache[v.EntityId]) ?? new ReportGroupList[0]).Concat(groupListCalculatedFieldsUpdates.Select(u => entityCache.GroupListCache[u.GroupListId])).ToArray(),
                DeleteGroupListIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.Values.Select(v => v.EntityId).ToArray() ?? new int[0],

                CreateTimeline = reportTimeline == null ? CreateTimeline(reportTimeline: null, timeline: timeline) : null,
                UpdateTimeline = reportTimeline != null ? CreateTimeline(reportTimeline, timeline) : null,
            };
            return reportUpdate;
        }

        /// <summary>
        /// Does nothing for an empty id array; otherwise loads the groups by publish key, throws
        /// InvalidOperationException naming any id not found, and adds the rest with Add, which
        /// throws on ids already in the dictionary, so callers pass only uncached ids.
        /// </summary>
        public static async Task FillGroupCacheWithGroupsAsync(IEntityReportDatabase entityReportDatabase, string timelinePublishKey, int[] unknownGroupIds, Dictionary<int, ReportGroup> groupCache, CancellationToken cancellationToken)
        {
            if (unknownGroupIds.Any())
            {
                ReportGroup[] groups = await entityReportDatabase.GetGroupsAsync(timelinePublishKey, unknownGroupIds, cancellationToken).ConfigureAwait(false);

                int[] missingGroupIds = unknownGroupIds.Except(groups.Select(g => g.GroupId)).ToArray();

                if (missingGroupIds.Any())
                {
                    throw new InvalidOperationException("Unknown groups: " + string.Join(", ", missingGroupIds));
                }

                groups.Each(g => groupCache.Add(g.GroupId, g));
            }
        }

        /// <summary>
        /// Joins member group keys with ", " in GroupIds order.
        /// </summary>
        public static string CreateKey(Func<int, ReportGroup> getGroup, int[] groupIds)
        {
            return CreateList(getGroup, groupIds, g => g.Key);
        }

        /// <summary>
        /// Joins member group names the same way as the key.
        /// </summary>
        public static string CreateName(Func<int, ReportGroup> getGroup, int[] groupIds)
        {
            return CreateList(getGroup, groupIds, g => g.Name);
        }

        /// <summary>
        /// Maps the schema type name, the state's "groupType" value and, when "folderId" is set,
        /// that folder's key to a report group type; getFolder is called only when a folder id
        /// exists. A null validReportGroupTypes accepts any result, otherwise a type outside it
        /// throws.
        /// </summary>
        public static ReportGroupType GetReportGroupType(Timeline timeline, EntityValues state, Func<int, ReportFolder> getFolder, ReportGroupType[] validReportGroupTypes)
        {
            int? folderId = state.GetValueOrDefault<int?>("folderId");
            ReportGroupType groupType = ReportGroupTypeMap.GetGroupType(timeline.Schema.Type.Name, state.GetValueOrDefault<string>("groupType"), folderId == null ? null : getFolder(folderId.Value).Key);
            if (validReportGroupTypes != null && !validReportGroupTypes.Contains(groupType))
            {
                throw new InvalidOperationException($"Invalid group type: {groupType}");
            }
            return groupType;
        }

        /// <summary>
        /// Requests source ids only for entities whose current source id is null, in one call, then
        /// writes each returned value onto the entity found under the returned key; nothing is
        /// requested when every entity already has one.
        /// </summary>
        public static async Task FillEntitySourceIdsAsync<T>(ITimelineService timelineService, string timelineKey, string entityType, Dictionary<int, T> entitiesByEntityId, Func<T, string> getSourceId, Action<T, string> setSourceId, CancellationToken cancellationToken)
        {
            int[] entityIds = entitiesByEntityId.Where(kv => getSourceId(kv.Value) == null).Select(kv => kv.Key).ToArray();
            if (entityIds.Any())
            {
                (await timelineService.GetEntitySourceIdsAsync(timelineKey, entityType, entityIds, cancellationToken).ConfigureAwait(false))
                        .Each(kv => setSourceId(entitiesByEntityId[kv.Key], kv.Value));
            }
        }

        /// <summary>
        /// True when any of name, schema version, base schema version, owner or environment
        /// differs; schema and base schema name changes are rejected separately in CreateTimeline.
        /// </summary>
        public static bool DoesReportTimelineRequireUpdate(ReportTimeline reportTimeline, Timeline timeline)
        {
            return (
                reportTimeline.Name != timeline.Name
                || reportTimeline.SchemaVersion != timeline.Schema.Type.Version
                || reportTimeline.BaseSchemaVersion != timeline.Schema.Type.BaseType.Version
                || reportTimeline.OwnerId != timeline.OwnerId
                || reportTimeline.EnvironmentId != timeline.EnvironmentId
                );
        }

        /// <summary>
        /// Runs only for timelines using the Activities update protocol, filling folders, groups
        /// and group lists one after another.
        /// </summary>
        private async static Task FillEntitySourceIdsAsync(ITimelineService timelineService, Timeline timeline, Dictionary<int, ReportFolder> folderCache, Dictionary<int, ReportGroup> groupCache, Dictionary<int, ReportGroupList> groupListCache, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
            {
                return;
            }

            await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.Folder, folderCache, f => f.SourceId, (f, sid) => f.SourceId = sid, cancellationToken).ConfigureAwait(false);
            await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.Group, groupCache, g => g.SourceId, (g, sid) => g.SourceId = sid, cancellationToken).ConfigureAwait(false);
            await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.GroupList, groupListCache, gl => gl.SourceId, (gl, sid) => gl.SourceId = sid, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// With no existing report timeline, always builds a new one; otherwise throws on a schema
        /// or base schema name change, returns null when DoesReportTimelineRequireUpdate finds
        /// nothing different, and else builds a replacement.
        /// </summary>
        private static ReportTimeline CreateTimeline(ReportTimeline reportTimeline, Timeline timeline)
        {
            if (reportTimeline != null)
            {
                if (reportTimeline.SchemaName != timeline.Schema.Type.Name)
                {
                    throw new InvalidOperationException($"Schema type name change is not supported. Old name is '{reportTimeline.SchemaName}', new name is '{timeline.Schema.Type.Name}.");
                }
                if (reportTimeline.BaseSchemaName != timeline.Schema.Type.BaseType.Name)
                {
                    throw new InvalidOperationException($"Schema base type name change is not supported. Old name is '{reportTimeline.BaseSchemaName}', new name is '{timeline.Schema.Type.BaseType.Name}.");
                }
                if (!DoesReportTimelineRequireUpdate(reportTimeline, timeline))
                {
                    return null;
                }
            }

            return new ReportTimeline
            {
                TimelineKey = timeline.TimelineKey,
                PublishKey = timeline.PublishKey,
                Name = timeline.Name,
                SchemaName = timeline.Schema.Type.Name,
                SchemaVersion = timeline.Schema.Type.Version,
                BaseSchemaName = timeline.Schema.Type.BaseType.Name,
                BaseSchemaVersion = timeline.Schema.Type.BaseType.Version,
                OwnerId = timeline.OwnerId,
                EnvironmentId = timeline.EnvironmentId,
                Other = reportTimeline?.Other ?? new ExpandoObject(),
            };
        }

        /// <summary>
        /// Rejects a null or empty id array, then joins getValue of each group with ", " in array
        /// order; getGroup may throw for an id it cannot resolve.
        /// </summary>
        private static string CreateList(Func<int, ReportGroup> getGroup, int[] groupIds, Func<ReportGroup, string> getValue)
        {
            if (groupIds == null)
            {
                throw new ArgumentNullException(nameof(groupIds));
            }
            if (!groupIds.Any())
            {
                throw new ArgumentException("No groups found.", nameof(groupIds));
            }

            return string.Join(", ", groupIds.Select(id => getValue(getGroup(id))));
        }
    }
}
