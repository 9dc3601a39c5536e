/*
 * Builds, without applying them, the change records that delete, merge or rewrite group lists,
 * their groups and the activities that point at them on a timeline. Current state is read from the
 * activity report database and from the entity service's existing changes. Each new change takes
 * its id from the getNextChangeId delegate passed in. Group edits pass through one private update
 * path that first merges lists that would end up with identical group ids, then updates the rest.
 * Deleting lists with referencing activities either fails or deletes those activities too.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.TimelineEntities
{
    public class GroupListServiceChangeGenerator
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        /// <summary>
        /// Used to repoint activities from merged-away group lists and to delete activities of
        /// deleted group lists.
        /// </summary>
        private readonly ActivityServiceChangeGenerator _activityServiceChangeGenerator;

        public GroupListServiceChangeGenerator(TimelineEntityService timelineEntityService,
            IActivityReportDatabase activityReportDatabase,
            ActivityServiceChangeGenerator activityServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
            _activityServiceChangeGenerator = activityServiceChangeGenerator;
        }

        public async Task<Change[]> DeleteGroupListsAsync(
            Timeline timeline, int[] groupListIds, bool deleteRelatedActivities,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            // Looks up the current change of each requested group list so delete changes can be
            // derived from it.
            var changes = await _timelineEntityService.GetExistingChangesAsync(
                        timeline, EntityTypes.GroupList, groupListIds, cancellationToken)
                .ConfigureAwait(false);

            // Any id without a current change aborts the whole call, e.g. ids [1,2,3] with changes
            // found for 1 and 3 gives "Group lists not found: 2".
            if (changes.Length != groupListIds.Length)
                throw new InvalidOperationException("Group lists not found: " +
                    string.Join(", ", groupListIds.Except(changes.Select(c => c.EntityId))));

            return await DeleteGroupListsAsync(timeline, changes, deleteRelatedActivities,
                    getNextChangeId, cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<Change[]> DeleteGroupListsAsync(
            Timeline timeline, RandomSequence[] groupListChangeIds, bool deleteRelatedActivities,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            // An empty input returns no changes and skips the lookups.
            if (!groupListChangeIds.Any()) return new Change[0];

            var changes = await _timelineEntityService
                .GetExistingChangesAsync(timeline, groupListChangeIds, cancellationToken)
                .ConfigureAwait(false);

            return await DeleteGroupListsAsync(timeline, changes, deleteRelatedActivities,
                    getNextChangeId, cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<Change[]> RemoveGroupsFromGroupListsAsync(
            Timeline timeline, int[] groupIds, bool deleteRelatedActivities, bool merge,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            // Fetches every group list holding at least one of the removed group ids; other lists
            // are untouched.
            var groupLists = await _activityReportDatabase
                .EntityReportDatabase.GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, groupIds, cancellationToken)
                .ConfigureAwait(false);

            if (!groupLists.Any()) return new Change[0];

            // Pairs each list with its remaining groups; Except also drops repeated ids, so groups
            // [4,4,7] minus [7] leaves [4].
            var groupListsWithUpdatedGroupIds = groupLists
                .Select(gl => Tuple.Create(gl,
                    gl.GroupIds.Except(groupIds).ToArray()))
                .ToArray();

            var changes = new List<Change>();

            // Delete group lists left without groups
            var groupListsWithoutGroups = groupListsWithUpdatedGroupIds
                .Where(t => !t.Item2.Any()).ToArray();

            // Lists whose only groups were removed, e.g. [7] minus [7], are deleted outright (with
            // the activity check of the private delete); the rest, e.g. [4,7] to [4], go through
            // the duplicate-aware update below.
            changes.AddRange(await DeleteGroupListsAsync(
                    timeline, groupListsWithoutGroups.Select(t => t.Item1.CurrentChangeId).ToArray(),
                    deleteRelatedActivities, getNextChangeId, cancellationToken)
                .ConfigureAwait(false));

            // Update remaining group lists
            changes.AddRange(await UpdateGroupListGroups(
                    timeline, groupListsWithUpdatedGroupIds.Except(groupListsWithoutGroups).ToArray(),
                    merge: merge, colorIfNewGroupList: null,
                    getNextChangeId, cancellationToken)
                .ConfigureAwait(false));

            // Delete changes, including any activity deletes, come before the update and merge
            // changes.
            return changes.ToArray();
        }

        public async Task<Change[]> ReplaceGroupsInGroupListsAsync(
            Timeline timeline, int[] groupIds, int newGroupId, bool merge, string colorIfNewGroupList,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            // A new id that is also one of the replaced ids is rejected before anything is read.
            if (groupIds.Contains(newGroupId))
                throw new ArgumentException("Cannot replace group with itself.");

            var groupLists = await _activityReportDatabase
                .EntityReportDatabase
                .GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, groupIds, cancellationToken)
                .ConfigureAwait(false);

            if (!groupLists.Any()) return new Change[0];

            // Example with groupIds [2,3] and newGroupId 9: [1,2,3] becomes [1,9,9] and Distinct
            // gives [1,9]; [9,2] already holds 9, so 2 is removed and [9] remains.
            Func<int[], int[]> updateGroupIds =
                ids =>
                    (ids.Contains(newGroupId)
                            // New group id already present, remove old group ids
                            ? ids.Except(groupIds)
                            // Put new group id in place of old ones
                            : ids.Select(id => groupIds.Contains(id) ? newGroupId : id))
                        .Distinct()
                        .ToArray();

            var groupListsWithUpdatedGroupIds = groupLists
                .Select(gl => Tuple.Create(gl, updateGroupIds(gl.GroupIds)))
                .ToArray();

            // No color is forced on lists here unless colorIfNewGroupList is given; merging is
            // allowed only when merge is true.
            return await UpdateGroupListGroups(timeline, groupListsWithUpdatedGroupIds,
                    merge: merge, colorIfNewGroupList: colorIfNewGroupList,
                    getNextChangeId, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the wanted group ids per group list id, for callers that already know the final
        /// sets.
        /// </summary>
        public async Task<Change[]> UpdateGroupListGroups(
            Timeline timeline, Dictionary<int, int[]> groupIdsByGroupListId, bool merge, string colorIfNewGroupList,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            if (!groupIdsByGroupListId.Any()) return new Change[0];

            var groupLists = await _activityReportDatabase
                .EntityReportDatabase
                .GetGroupListsAsync(timeline.PublishKey, groupIdsByGroupListId.Keys.ToArray(), cancellationToken)
                .ConfigureAwait(false);

            // Lists whose stored group ids already match the wanted ones are dropped, so they
            // produce neither a merge nor an update.
            var groupListsWithUpdatedGroupIds = groupLists
                .Where(gl => !gl.GroupIds.IsEqualTo(groupIdsByGroupListId[gl.GroupListId]))
                .Select(gl => Tuple.Create(gl, groupIdsByGroupListId[gl.GroupListId]))
                .ToArray();

            return await UpdateGroupListGroups(timeline, groupListsWithUpdatedGroupIds,
                    merge: merge, colorIfNewGroupList: colorIfNewGroupList,
                    getNextChangeId, cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<Change[]> UpdateGroupListsAsync(
            Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues,
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            // Only entities that have a current change yield an update; keys without one are left
            // out silently.
            var existingChanges = await _timelineEntityService.GetExistingChangesAsync(
                    timeline, EntityTypes.GroupList, updatedValues.Keys.ToArray(), cancellationToken)
                .ConfigureAwait(false);

            // Each update is the stored values overlaid with the given ones, with null values then
            // stripped; a null result from CreateUpdate is filtered out.
            return existingChanges
                .Select(c =>
                    c.CreateUpdate(getNextChangeId,
                        c.NewValues.AddOrReplaceWith(updatedValues[c.EntityId]).RemoveNullValues()))
                .Where(c => c != null)
                .ToArray();
        }

        /// <summary>
        /// Deletes group lists that are not used, then groups not belonging to any used group list.
        /// </summary>
        public async Task<Change[]> CleanGroupListsAsync(
            Timeline timeline,
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var allGroupLists = (await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false))
                .ToDictionary(gl => gl.GroupListId, gl => gl);

            var usedGroupListIds = await _activityReportDatabase
                .GetUsedGroupListIdsAsync(timeline.PublishKey, cancellationToken)
                .ConfigureAwait(false);

            // Groups count as used only through used lists, so a group held only by an unused list
            // is deleted along with that list.
            var usedGroups = usedGroupListIds
                .SelectMany(gl => allGroupLists[gl].GroupIds)
                .Distinct();

            var unusedGroupListIds = allGroupLists.Values
                .Select(gl => gl.GroupListId)
                .Except(usedGroupListIds)
                .ToArray();

            var allGroups = (await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false))
                .ToDictionary(g => g.GroupId, g => g);

            // Example: lists A{1,2} used and B{3} unused, groups 1 to 4: B and groups 3 and 4 get
            // delete changes.
            var unusedGroups = allGroups.Values
                .Select(g => g.GroupId)
                .Distinct()
                .Except(usedGroups)
                .ToArray();

            var changes = new List<Change>();

            // Group list deletes are added before group deletes; no activity check is done here
            // because these lists are unused.
            if (unusedGroupListIds.Any())
            {
                var unusedGroupListChanges = await _timelineEntityService
                    .GetExistingChangesAsync(timeline,
                        unusedGroupListIds.Select(gl => allGroupLists[gl].CurrentChangeId).ToArray(),
                        cancellationToken)
                    .ConfigureAwait(false);

                changes.AddRange(
                    unusedGroupListChanges.Select(c => c.CreateDelete(getNextChangeId()))
                        .ToArray());
            }

            if (unusedGroups.Any())
            {
                var unusedGroupChanges = await _timelineEntityService
                    .GetExistingChangesAsync(timeline,
                        unusedGroups.Select(g => allGroups[g].CurrentChangeId).ToArray(),
                        cancellationToken)
                    .ConfigureAwait(false);

                changes.AddRange(
                    unusedGroupChanges.Select(c => c.CreateDelete(getNextChangeId()))
                        .ToArray());
            }

            return changes.ToArray();
        }

        /// <summary>
        /// Shared update path; each tuple holds a list as stored and the group ids it should end up
        /// with.
        /// </summary>
        private async Task<Change[]> UpdateGroupListGroups(
            Timeline timeline,
            Tuple<ReportGroupList, int[]>[] groupListsWithUpdatedGroupIds, bool merge, string colorIfNewGroupList,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            // Lists with an empty new id set skip duplicate detection and only receive the plain
            // update below.
            var changes = new List<Change>();

            // First resolve duplicates
            changes.AddRange(
                await DeleteDuplicateGroupListsAsync(timeline,
                        groupListsWithUpdatedGroupIds.Where(t => t.Item2.Any()).ToArray(),
                        merge, getNextChangeId, cancellationToken)
                    .ConfigureAwait(false));

            // Lists merged away just now must not also get an update, so their ids are collected
            // from the delete changes.
            var deletedGroupListIds = changes
                .Where(c => c.EntityType == EntityTypes.GroupList &&
                            c.ChangeType == ChangeType.Delete)
                .Select(c => c.EntityId)
                .ToHashSet();

            var groupListToUpdateByGroupListId = groupListsWithUpdatedGroupIds
                .Where(t => !deletedGroupListIds.Contains(t.Item1.GroupListId))
                .ToDictionary(t => t.Item1.GroupListId, t => t);

            // Update group lists after deletes are resolved
            var updatedGroupLists = await _timelineEntityService.GetExistingChangesAsync(timeline, groupListToUpdateByGroupListId.Values.Select(t => t.Item1.CurrentChangeId).ToArray(), cancellationToken).ConfigureAwait(false);
            // The current changes are re-read from the entity service and compared field by field
            // against "groupIds".
            foreach (var updatedGroupList in updatedGroupLists)
            {
                var oldGroupIds = updatedGroupList.NewValues.GetArray<int>("groupIds");
                var newGroupIds = groupListToUpdateByGroupListId[updatedGroupList.EntityId].Item2;

                if (!oldGroupIds.IsEqualTo(newGroupIds))
                {
                    // A non-null colorIfNewGroupList is written to every list updated here, not
                    // only to lists created elsewhere.
                    var newValues = updatedGroupList.NewValues.AddOrReplaceWith("groupIds", newGroupIds);

                    if (colorIfNewGroupList != null)
                        newValues = newValues.AddOrReplaceWith("color", colorIfNewGroupList);

                    changes.Add(updatedGroupList.CreateUpdate(getNextChangeId, newValues));
                }
            }

            return changes.ToArray();
        }

        /// <summary>
        /// Finds every set of group lists that would hold the same group ids after the update and
        /// collapses each set into one list.
        /// </summary>
        private async Task<Change[]> DeleteDuplicateGroupListsAsync(
            Timeline timeline,
            Tuple<ReportGroupList, int[]>[] groupListsWithUpdatedGroupIds, bool merge,
            Func<RandomSequence> getNextChangeId,
            CancellationToken cancellationToken)
        {
            if (!groupListsWithUpdatedGroupIds.Any()) return new Change[0];

            // ToDictionary throws if the same group list appears twice in the input.
            var updatedGroupIdsListByGroupId =
                groupListsWithUpdatedGroupIds.ToDictionary(t => t.Item1.GroupListId,
                    t => Tuple.Create(t.Item1, t.Item2));

            // Every group id any updated list will hold is used to fetch lists that could become
            // identical; the query then swaps in the new ids for lists being updated, since their
            // stored ids are stale, and groups by the comma-joined id sequence, so [1,2] and [2,1]
            // land in different groups.
            var updatedGroupIds =
                updatedGroupIdsListByGroupId.SelectMany(kv => kv.Value.Item2)
                    .Distinct()
                    .ToArray();

            // Group group lists by resulting groupIds
            var duplicates = (await _activityReportDatabase.EntityReportDatabase
                        .GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, updatedGroupIds, cancellationToken)
                        .ConfigureAwait(false))
                    .Where(gl => !updatedGroupIdsListByGroupId.ContainsKey(gl.GroupListId))
                    .ToArray()
                    .Select(gl => new { gl.GroupListId, gl.GroupIds, gl.CurrentChangeId })
                    .Concat(
                        updatedGroupIdsListByGroupId.Values.Select(t => new { t.Item1.GroupListId, GroupIds = t.Item2, t.Item1.CurrentChangeId }))
                    .GroupBy(gl => string.Join(",", gl.GroupIds))
                    .Select(g => new { GroupIds = g.First().GroupIds, GroupLists = g.ToArray() })
                .Where(x => x.GroupLists.Length > 1)
                .ToArray();

            // Without merge, the first duplicate set is reported in the exception and no change is
            // returned.
            if (!merge && duplicates.Any())
                throw new TimelineEntityMergeRequiredException("Operation would create duplicate group lists", 
                    duplicates.First().GroupLists.Select(x => x.GroupListId).ToArray());

            var changes = new List<Change>();
            var deletedGroupListIds = new HashSet<int>();

            // For each group of duplicates resolve the made change to a single group list
            foreach (var duplicate in duplicates.Select(x => x.GroupLists))
            {
                // Merge into one group list
                var oldGroupListIds = duplicate.Skip(1).Select(gl => gl.GroupListId).ToArray();
                // Stored lists precede updated ones in the concatenation and grouping keeps that
                // order, so an existing list wins: if list 5 becomes [1,2] and list 8 already is
                // [1,2], 8 survives and 5 is merged into it.
                var newGroupListId = duplicate.First().GroupListId;

                // Update activities
                changes.AddRange(await _activityServiceChangeGenerator
                    .ReplaceActivitiesGroupListAsync(timeline, oldGroupListIds, newGroupListId, getNextChangeId, cancellationToken)
                    .ConfigureAwait(false));

                // Delete old group lists
                var changeIds = duplicate.Skip(1).Select(gl => gl.CurrentChangeId).ToArray();
                // The activity changes come first, then the deletes of the merged-away lists.
                var changesToReplace = await _timelineEntityService.GetExistingChangesAsync(timeline, changeIds, cancellationToken).ConfigureAwait(false);
                changes.AddRange(changesToReplace.Select(c => c.CreateDelete(getNextChangeId())));

                deletedGroupListIds.AddRange(oldGroupListIds);
            }

            return changes.ToArray();
        }

        /// <summary>
        /// Shared delete path taking the group lists' current changes.
        /// </summary>
        private async Task<Change[]> DeleteGroupListsAsync(Timeline timeline, 
            Change[] groupListChanges, bool deleteRelatedActivities,
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var activitiesByGroupListId = await _activityReportDatabase.GetActivitiesByGroupListIdsAsync(
                        timeline.PublishKey, groupListChanges.Select(c => c.EntityId).ToArray(), cancellationToken)
                .ConfigureAwait(false);

            // Any activity referencing one of the lists blocks the delete unless
            // deleteRelatedActivities is set.
            if (activitiesByGroupListId.Any() && !deleteRelatedActivities)
                throw new InvalidOperationException("Cannot delete group lists. " +
                    "Activities exist that reference deleted group lists.");

            // Activities are deleted through the activity generator using their current change
            // ids.
            var activityChanges = await _activityServiceChangeGenerator
                .DeleteActivitiesAsync(
                    timeline, activitiesByGroupListId.Select(a => a.CurrentChangeId).ToArray(),
                    getNextChangeId, cancellationToken)
                .ConfigureAwait(false);

            var groupListChangesToDelete = groupListChanges.Select(c => c.CreateDelete(getNextChangeId())).ToArray();

            // Activity deletes precede group list deletes in the result.
            return activityChanges.Concat(groupListChangesToDelete).ToArray();
        }
    }
}
