/*
 * Turns source activities into migration change records. It first loads, in three batched reads,
 * the group lists, groups and folders the activities reference, in that order because each read
 * takes its ids from what the one before it loaded. It then walks the activities in order. For
 * each one it emits any folder, group and group-list changes it needs, and only then the
 * activity's own change, so every reference already has a target id. Id maps, key lookups, the
 * random sequence and the running change id are shared, by reference or by ref, across all the
 * helper calls. CreateEntityKey turns a finished change into an entity-key index item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

internal partial class MigrationStartupService : IStartupService
{
    private Change[] BuildChanges(
         string timelineType
        , ChangeLogSchema changeLogSchema
        , SourceActivity[] sourceActivities
        , Dictionary<int, int> folderIdMap
        , Dictionary<int, int> groupIdMap
        , Dictionary<int, int> groupListIdMap
        , Dictionary<int, string> groupKeyHashes
        , Dictionary<string, int> groupKeyIds
        , Dictionary<string, int> groupListKeyIds
        , Dictionary<int, int> activityChangeIds
        , RandomSequence random
        , int addedChangesId
        , CancellationToken cancellationToken)
    {
        // The context holds the passed id maps themselves, not copies, so mappings added below
        // reach the caller. Its Lacks checks filter ids against these maps.
        var context = new MigrationContext();
        context.FolderIdMap = folderIdMap;
        context.GroupIdMap = groupIdMap;
        context.GroupListIdMap = groupListIdMap;

        // Cancellation is checked between the batched reads, so a cancelled run stops before the
        // next database query.
        cancellationToken.ThrowIfCancellationRequested();

        // Group lists are loaded before groups because the groups pass at the next step also needs
        // the member group ids of every loaded list.
        int[] groupListIds = sourceActivities
            .Where(sourceActivity => sourceActivity.GroupListId != null)
            .Select(sourceActivity => sourceActivity.GroupListId.Value)
            .Distinct()
            .Where(context.LacksGroupListId)
            .ToArray();

        context.GroupListMap = new Dictionary<int, SourceGroupList>();

        if (groupListIds.Any())
        {
            // Unfound lists are only logged, not thrown. An activity that refers to one is later
            // skipped, unless its id is already in GroupListIdMap.
            EnumerableHelper.Each(
                sourceDatabaseReader.GetGroupLists(groupListIds, cancellationToken),
                context.SetGroupList);

            int[] missingGroupListIds = groupListIds.Where(context.LacksGroupList).ToArray();

            if (missingGroupListIds.Any())
                ApplicationLog.WriteError(new InvalidOperationException(
                    "Group lists not found: " + string.Join(", ", missingGroupListIds) + "."));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Group ids come from two places: the activities' own single groups and the members of the
        // group lists just loaded.
        int[] groupIds = sourceActivities
            .Where(sourceActivity => sourceActivity.GroupId != null)
            .Select(sourceActivity => sourceActivity.GroupId.Value)
            .Concat(context.GroupListMap.Values.SelectMany(groupList => groupList.GroupIds))
            .Distinct()
            .Where(context.LacksGroupId)
            .ToArray();

        context.GroupMap = new Dictionary<int, SourceGroup>();

        if (groupIds.Any())
        {
            EnumerableHelper.Each(
                sourceDatabaseReader.GetGroups(groupIds, cancellationToken),
                context.SetGroup);

            int[] missingGroupIds = groupIds.Where(context.LacksGroup).ToArray();

            if (missingGroupIds.Any())
                ApplicationLog.WriteError(new InvalidOperationException(
                    "Groups not found: " + string.Join(", ", missingGroupIds) + "."));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Folder ids are taken only from loaded groups. A group that was not loaded contributes no
        // folder.
        int[] folderIds = context.GroupMap.Values
            .Where(group => group.FolderId != null)
            .Select(group => group.FolderId.Value)
            .Distinct()
            .Where(context.LacksFolderId)
            .ToArray();

        context.FolderMap = new Dictionary<int, SourceFolder>();

        if (folderIds.Any())
        {
            EnumerableHelper.Each(
                sourceDatabaseReader.GetFolders(folderIds, cancellationToken),
                context.SetFolder);

            int[] missingFolderIds = folderIds.Where(context.LacksFolder).ToArray();

            if (missingFolderIds.Any())
                ApplicationLog.WriteError(new InvalidOperationException(
                    "Folders not found: " + string.Join(", ", missingFolderIds) + "."));
        }

        var addedChanges = new List<Change>();

        for (int i = 0; i < sourceActivities.Length; i++)
        {
            var sourceActivity = sourceActivities[i];

            // An unresolved group or group list makes the loop skip the whole activity. Changes
            // already emitted for its other entities stay in the list.
            if (sourceActivity.GroupId.HasValue
                && !TryAddSingleGroupChanges(
                     timelineType
                    , changeLogSchema
                    , sourceActivity.GroupId.Value
                    , context.FolderIdMap
                    , context.GroupIdMap
                    , groupKeyHashes
                    , context.GroupMap
                    , context.FolderMap
                    , addedChanges
                    , groupKeyIds
                    , ref random
                    , ref addedChangesId))
                continue;

            if (sourceActivity.GroupListId.HasValue
                && !TryAddGroupChanges(
                     timelineType
                    , changeLogSchema
                    , sourceActivity.GroupListId.Value
                    , context.FolderIdMap
                    , context.GroupIdMap
                    , context.GroupListIdMap
                    , groupKeyHashes
                    , context.GroupListMap
                    , context.GroupMap
                    , context.FolderMap
                    , addedChanges
                    , groupKeyIds
                    , groupListKeyIds
                    , ref random
                    , ref addedChangesId))
                continue;

            // A null result skips the activity without advancing the random sequence or the change
            // id.
            EntityValues valuesItem = EntityValueFactory.CreateActivity(
                 timelineType
                , sourceActivity
                , groupKeyHashes
                , context.GroupIdMap
                , context.GroupListIdMap
                , activityChangeIds);

            if (valuesItem == null)
                continue;

            // The sequence is advanced once before each created change. The same ref value is
            // threaded through the helpers, so change order fixes every sequence value.
            random = random.Next();

            // The id is pre-incremented. If addedChangesId comes in as 10, the first change of any
            // type gets 11, the next 12, and so on.
            var change = Change.CreateNew(
                 random
                , EntityTypes.Activity
                , ++addedChangesId
                , valuesItem);

            addedChanges.Add(change);

            // Only for the application schema, the new entity id is recorded under the source
            // activity id. The same dictionary is passed to CreateActivity for later activities.
            if (changeLogSchema.Type.Name == ChangeLogSchemas.Application.Type.Name)
                activityChangeIds[sourceActivity.ActivityId] = change.EntityId;
        }

        return addedChanges.ToArray();
    }

    /// <summary>
    /// Emits changes for a group list's member groups, then for the list itself. It returns false
    /// when the list or any member group cannot be resolved.
    /// </summary>
    private bool TryAddGroupChanges(
         string timelineType
        , ChangeLogSchema changeLogSchema
        , int groupListId
        , Dictionary<int, int> folderIdMap
        , Dictionary<int, int> groupIdMap
        , Dictionary<int, int> groupListIdMap
        , Dictionary<int, string> groupKeyHashes
        , Dictionary<int, SourceGroupList> groupListMap
        , Dictionary<int, SourceGroup> groupMap
        , Dictionary<int, SourceFolder> folderMap
        , List<Change> addedChanges
        , Dictionary<string, int> groupKeyIds
        , Dictionary<string, int> groupListKeyIds
        , ref RandomSequence random
        , ref int addedChangesId)
    {
        // A list not in the loaded map counts as resolved only if it already has a target id. This
        // covers lists handled by an earlier activity.
        if (!groupListMap.TryGetValue(groupListId, out SourceGroupList sourceGroupList))
            return groupListIdMap.ContainsKey(groupListId);

        // The first unresolved member aborts with false. Members added before it keep their
        // changes and mappings.
        foreach (int groupId in sourceGroupList.GroupIds)
        {
            if (!TryAddSingleGroupChanges(
                     timelineType
                    , changeLogSchema
                    , groupId
                    , folderIdMap
                    , groupIdMap
                    , groupKeyHashes
                    , groupMap
                    , folderMap
                    , addedChanges
                    , groupKeyIds
                    , ref random
                    , ref addedChangesId))
                return false;
        }

        // This must run after the member groups are added, because the values are built through
        // groupIdMap.
        EntityValues valuesItem = EntityValueFactory.CreateGroupList(sourceGroupList, groupIdMap);

        // The key joins the list's key field, an int array, with "|". For example, [5, 9] becomes
        // "5|9".
        string groupListKey = string.Join(
            "|",
            valuesItem.GetValue<int[]>(changeLogSchema.EntityTypes[EntityTypes.GroupList].KeyFieldName));

        // A list with the same key reuses the earlier target id. No change is emitted and neither
        // the sequence nor the change id moves.
        if (groupListKeyIds.ContainsKey(groupListKey))
        {
            int existingGroupListId = groupListKeyIds[groupListKey];

            groupListIdMap[sourceGroupList.GroupListId] = existingGroupListId;
            // Removing the entry sends any later reference to the same list through the id-map
            // branch at the top.
            groupListMap.Remove(sourceGroupList.GroupListId);

            return true;
        }

        random = random.Next();

        var change = Change.CreateNew(
            random,
            EntityTypes.GroupList,
            ++addedChangesId,
            valuesItem);

        // Add cannot collide here, because the key was checked just above.
        groupListKeyIds.Add(groupListKey, change.EntityId);
        addedChanges.Add(change);
        groupListIdMap[sourceGroupList.GroupListId] = change.EntityId;
        groupListMap.Remove(sourceGroupList.GroupListId);

        return true;
    }

    /// <summary>
    /// Returns false when the group cannot be resolved. A group whose folder cannot be resolved
    /// moves without its folder. Groups with the same key are merged into the first.
    /// </summary>
    private static bool TryAddSingleGroupChanges(
         string timelineType
        , ChangeLogSchema changeLogSchema
        , int groupId
        , Dictionary<int, int> folderIdMap
        , Dictionary<int, int> groupIdMap
        , Dictionary<int, string> groupKeyHashes
        , Dictionary<int, SourceGroup> groupMap
        , Dictionary<int, SourceFolder> folderMap
        , List<Change> addedChanges
        , Dictionary<string, int> groupKeyIds
        , ref RandomSequence random
        , ref int addedChangesId)
    {
        // A group already added was removed from groupMap, so a repeat is resolved through
        // groupIdMap alone.
        if (!groupMap.TryGetValue(groupId, out SourceGroup sourceGroup))
            return groupIdMap.ContainsKey(groupId);

        // A folder that cannot be resolved does not fail the group. The group is carried on
        // without its folder instead.
        if (sourceGroup.FolderId.HasValue
            && !TryAddFolderChanges(timelineType, sourceGroup.FolderId.Value, folderIdMap, folderMap, addedChanges, ref random, ref addedChangesId))
            sourceGroup = sourceGroup.WithoutFolder();

        // Values are built only after the folder step, so folderIdMap already holds the folder's
        // new target id.
        EntityValues valuesItem = EntityValueFactory.CreateGroup(timelineType, sourceGroup, folderIdMap);
        // This key decides merging. Two source groups producing the same key string share one
        // target group.
        string groupKey = valuesItem.GetValue<string>(changeLogSchema.EntityTypes[EntityTypes.Group].KeyFieldName);

        // The old key hash is kept for the activities, which tell computer usage states apart by
        // it.
        groupKeyHashes[sourceGroup.GroupId] = sourceGroup.Key;
        // The entry is removed even when the group merges, so a repeated id takes the early
        // return.
        groupMap.Remove(sourceGroup.GroupId);

        // A merged group maps to the first group's target id and emits no change.
        if (groupKeyIds.TryGetValue(groupKey, out int existingGroupId))
        {
            groupIdMap[sourceGroup.GroupId] = existingGroupId;
            return true;
        }

        random = random.Next();

        var change = Change.CreateNew(
            random,
            EntityTypes.Group,
            ++addedChangesId,
            valuesItem);

        // The key is recorded, so later groups with the same key merge into this one.
        groupKeyIds.Add(groupKey, change.EntityId);
        addedChanges.Add(change);
        groupIdMap[sourceGroup.GroupId] = change.EntityId;

        return true;
    }

    /// <summary>
    /// Emits a folder change if the folder is loaded and not yet added. Unlike groups and group
    /// lists, folders are not merged by key.
    /// </summary>
    private static bool TryAddFolderChanges(
         string timelineType
        , int folderId
        , Dictionary<int, int> folderIdMap
        , Dictionary<int, SourceFolder> folderMap
        , List<Change> addedChanges
        , ref RandomSequence random
        , ref int addedChangesId)
    {
        // An unloaded folder succeeds only if it already has a target id, for example from an
        // earlier group.
        if (!folderMap.TryGetValue(folderId, out SourceFolder sourceFolder))
            return folderIdMap.ContainsKey(folderId);

        random = random.Next();

        var change = Change.CreateNew(
            random,
            EntityTypes.Folder,
            ++addedChangesId,
            EntityValueFactory.CreateFolder(timelineType, sourceFolder));

        // Mapping and removal make every later group with this folder take the early return with
        // true.
        folderIdMap[sourceFolder.FolderId] = change.EntityId;
        addedChanges.Add(change);
        folderMap.Remove(sourceFolder.FolderId);

        return true;
    }

    /// <summary>
    /// Returns null for entity types whose schema has no key field. Otherwise it pairs the hashed
    /// key value with the change's sequence and entity id.
    /// </summary>
    public static EntityKeyItem CreateEntityKey(Change change, ChangeLogSchema changeLogSchema)
    {
        string keyPropertyName = changeLogSchema.EntityTypes[change.EntityType].KeyFieldName;

        if (keyPropertyName == null)
            return null;

        return new EntityKeyItem(
            change.EntityType,
            FormatValue(change.NewValues[keyPropertyName]),
            change.ChangeId.Sequence,
            change.EntityId);
    }

    private static string FormatValue(object value)
    {
        // Hashed as the entity-key index hashes keys, which ignores letter case, so the index
        // finds the migrated entities.
        return HashHelper.GetHashAsBase32String(ChangeLogEntityKeyStringFactory.CreateKeyString(value));
    }
}
