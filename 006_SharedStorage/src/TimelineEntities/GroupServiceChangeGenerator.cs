/*
 * Builds the change records for group edits without saving them; callers pass the resulting arrays
 * to the timeline update. Updates look up the affected groups, including groups that already hold
 * a requested key, and bucket them by their resulting key. Key clashes either throw or, when
 * merging, fold the extra groups into one. Deletes first produce changes for dependent group-list
 * entries or activities, then the group deletes. Renames and folder moves build per-group values
 * and go through the non-merging update. Every new change takes its id from the getNextChangeId
 * function the caller supplies.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.TimelineEntities
{
    public class GroupServiceChangeGenerator
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly IActivityReportDatabase _activityReportDatabase;

        private readonly ActivityServiceChangeGenerator _activityServiceChangeGenerator;
        private readonly GroupListServiceChangeGenerator _groupListServiceChangeGenerator;

        public GroupServiceChangeGenerator(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase, ActivityServiceChangeGenerator activityServiceChangeGenerator, GroupListServiceChangeGenerator groupListServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
            _activityServiceChangeGenerator = activityServiceChangeGenerator;
            _groupListServiceChangeGenerator = groupListServiceChangeGenerator;
        }

        public Task<Change[]> UpdateGroupsAsync(Timeline timeline,
    IReadOnlyDictionary<int, EntityValues> updatedValues,
    Func<RandomSequence> getNextChangeId,
    CancellationToken cancellationToken)
        {
            return UpdateGroupsAsync(timeline, updatedValues, false, getNextChangeId, cancellationToken);
        }

        public async Task<Change[]> UpdateGroupsAsync(Timeline timeline,
            IReadOnlyDictionary<int, EntityValues> updatedValues,
            bool merge,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            // The key field name comes from the timeline schema's group entity type, not a fixed
            // name.
            string keyFieldName = timeline.Schema.EntityTypes[EntityTypes.Group].KeyFieldName;

            // Only entries whose values contain the key field count as key updates. For example,
            // {5: {key: "Work"}, 6: {name: "x"}} gives {5: "Work"}.
            ReadOnlyDictionary<int, string> updatedKeysById = updatedValues
                .Where(ev => ev.Value.ContainsKey(keyFieldName))
                .ToReadOnlyDictionary(x => x.Key, x => x.Value.GetValue<string>(keyFieldName));

            // Key changes are allowed only on timelines whose base type is the generic group type.
            // Other timelines can still update fields other than the key.
            if (timeline.Schema.Type.BaseType.Name != "ManicTime/Generic/Group" && updatedKeysById.Any())
            {
                throw new InvalidOperationException("Group key updates are not supported");
            }

            Change[] existingGroupChanges = await _timelineEntityService
                .GetExistingChangesAsync(timeline, EntityTypes.Group,
                    updatedValues.Keys.ToArray(), cancellationToken)
                .ConfigureAwait(false);
            Change[] sameKeyGroupChanges;

            // A second lookup, by key string, finds groups that already hold one of the requested
            // keys so clashes can be found. With no key updates, this lookup is skipped.
            if (updatedKeysById.Any())
            {
                sameKeyGroupChanges = await _timelineEntityService
                    .GetExistingChangesAsync(timeline, EntityTypes.Group,
                        updatedKeysById.Values.Distinct().ToArray(), cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                sameKeyGroupChanges = new Change[0];
            }

            // Union compares by EntityId, so a group found by both id and key appears once. Groups
            // found by id come first.
            Change[] allExistingGroupChanges = existingGroupChanges
                .Union(sameKeyGroupChanges, new KeyEqualityComparer<Change, int>(x => x.EntityId))
                .ToArray();

            // Each group is bucketed by its key after the update: the new key if one is set,
            // otherwise its stored key, compared case-insensitively. Source order is kept within
            // each bucket, so the first id is an updated group whenever the bucket holds one.
            var groupsByKey = allExistingGroupChanges
                .GroupBy(x => updatedKeysById.GetValueOrDefault(x.EntityId) ?? x.NewValues.GetValue<string>(keyFieldName), x => x.EntityId, StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(x => x.Key, x => x.ToArray());

            var changes = new List<Change>();
            foreach (var groupByKey in groupsByKey)
            {
                var key = groupByKey.Key;
                var entityIds = groupByKey.Value;
                // Single finds exactly one match because Union already removed duplicate
                // EntityIds.
                var changeToKeep = allExistingGroupChanges.Single(c => c.EntityId == entityIds.First());
                var conflictedGroups = entityIds.Skip(1).ToArray();
                // Example: group 5 is renamed to "Work" while group 9 already has "work". Both
                // land in one bucket, 5 is kept and [9] is conflicted. Without merge this throws
                // with ids [5, 9].
                if (conflictedGroups.Any())
                {
                    if (!merge)
                    {
                        throw new TimelineEntityMergeRequiredException($"Update is not possible because group with same key already exists (group key:{key})", entityIds);
                    }

                    // A conflicted group is about to be deleted, so its own update may only set
                    // the key. Any other field in it throws.
                    if (conflictedGroups.Where(updatedValues.ContainsKey).Select(x => updatedValues[x]).Any(ev => ev.Keys.Any(x => x != keyFieldName)))
                    {
                        throw new InvalidOperationException($"Found updates that reference deleted groups (group key:{key}, deleted groupIds:{string.Join(",", conflictedGroups)})");
                    }

                    // Changes from ReplaceActivitiesGroupsAsync, which points the conflicted
                    // groups' activities to the kept group, are listed before the delete changes
                    // for those groups.
                    changes.AddRange(await _activityServiceChangeGenerator.ReplaceActivitiesGroupsAsync(timeline, conflictedGroups,
                        changeToKeep.EntityId,
                        getNextChangeId, cancellationToken).ConfigureAwait(false));
                    changes.AddRange(allExistingGroupChanges.Where(g => conflictedGroups.Contains(g.EntityId)).Select(c => c.CreateDelete(getNextChangeId())));

                }

                // The kept group's stored values are overlaid with its update, then
                // RemoveNullValues is applied. A null result from CreateUpdate is skipped rather
                // than added.
                var updateValues = updatedValues[changeToKeep.EntityId];
                var change = changeToKeep.CreateUpdate(getNextChangeId, changeToKeep.NewValues.AddOrReplaceWith(updateValues).RemoveNullValues());
                if (change != null) changes.Add(change);
            }

            // Changes come out per bucket in this order: activity reassignments, group deletes,
            // then the kept group's update.
            return changes.ToArray();
        }

        public async Task<Change[]> DeleteGroupsAsync(Timeline timeline,
            int[] groupIds,
            bool deleteRelatedActivities,
            bool merge,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            Change[] groupChanges = await _timelineEntityService
                .GetExistingChangesAsync(timeline, EntityTypes.Group, groupIds, cancellationToken)
                .ConfigureAwait(false);

            // Every requested id must resolve to an existing group. For example, ids [1, 2, 3]
            // with only 1 and 3 found throws "Groups not found: 2".
            if (groupChanges.Length != groupIds.Length)
            {
                throw new InvalidOperationException("Groups not found: " + string.Join(", ", groupIds.Except(groupChanges.Select(c => c.EntityId))));
            }

            var changes = new List<Change>();

            // On group-list timelines, the group-list generator produces the dependent changes,
            // using the same deleteRelatedActivities and merge flags.
            if (timeline.Schema.Type.BaseType.Name == ChangeLogSchemas.GroupList.Type.Name)
            {
                changes.AddRange(await _groupListServiceChangeGenerator.RemoveGroupsFromGroupListsAsync(timeline, groupIds, deleteRelatedActivities, merge,
                    getNextChangeId, cancellationToken).ConfigureAwait(false));
            }
            else
            {
                var activities = await _activityReportDatabase
                    .GetActivitiesByGroupIdsAsync(timeline.PublishKey,
                        groupChanges.Select(c => c.EntityId).ToArray(), cancellationToken)
                    .ConfigureAwait(false);

                // Activities that reference the groups block the delete unless
                // deleteRelatedActivities is set.
                if (activities.Any() && !deleteRelatedActivities)
                {
                    throw new InvalidOperationException(
                        "Cannot delete group. Activities exist that reference deleted group.");
                }

                // Activities are deleted by their CurrentChangeId. With no activities, the array
                // passed is empty.
                changes.AddRange(await _activityServiceChangeGenerator.DeleteActivitiesAsync(timeline,
                    activities.Select(a => a.CurrentChangeId).ToArray(),
                    getNextChangeId, cancellationToken).ConfigureAwait(false));
            }


            // Group deletes are appended last, after the changes for their dependents.
            changes.AddRange(groupChanges.Select(c => c.CreateDelete(getNextChangeId())).ToArray());

            return changes.ToArray();
        }

        public async Task<Change[]> RenameGroupAsync(Timeline timeline,
            int[] groupIds,
            string newName,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            // Each found group gets values from the schema's Rename operation, given its current
            // "name" (null when absent) and the new name. Ids not found get no entry.
            var updatedValues = (await _timelineEntityService
                .GetExistingChangesAsync(timeline, EntityTypes.Group, groupIds, cancellationToken)
                .ConfigureAwait(false))
                .ToDictionary(g => g.EntityId, g => new EntityValues(ChangeLogSchemaOperations.Group(timeline.Schema.Type.Name)
                    .Rename(g.NewValues.GetValueOrDefault<string>("name", null), newName)));

            return await UpdateGroupsAsync(timeline, updatedValues,
                getNextChangeId, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Change[]> ChangeGroupsFolderAsync(Timeline timeline,
            int[] groupIds,
            int? folderId,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            // A null folderId skips the existence check; only a given folder id must exist.
            if (folderId.HasValue)
            {
                var folderExists =
                    (await _timelineEntityService
                        .GetExistingChangesAsync(timeline, EntityTypes.Folder, new []{folderId.Value}, cancellationToken)
                        .ConfigureAwait(false))
                    .Any();

                if (!folderExists)
                {
                    throw new TimelineEntityNotFoundException("Folder doesn't exist.");
                }
            }

            // One EntityValues instance is built once and placed under every group id.
            var updateValues = new EntityValues(ChangeLogSchemaOperations.Group(timeline.Schema.Type.Name)
                .ChangeFolder(folderId));

            // ToDictionary throws ArgumentException if groupIds contains the same id twice.
            return await UpdateGroupsAsync(timeline, groupIds.ToDictionary(id => id, _ => updateValues),
                getNextChangeId, cancellationToken).ConfigureAwait(false);
        }
    }
}
