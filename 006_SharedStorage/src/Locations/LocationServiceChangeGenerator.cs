/*
 * Builds, without storing them, the timeline changes that rename a location group. It loads the
 * group's current change. When an activity selector is given and the group is not expired, it also
 * reads the group's activities from the activity report database and applies the selector. If the
 * selector keeps every activity, or no selection applies, GroupServiceChangeGenerator renames the
 * group in place. If only some are kept, it creates a new group with a fresh key, moves the kept
 * activities to it through ActivityServiceChangeGenerator, and archives the old group. Ids come
 * from the caller's generators in the order the changes are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;

namespace Shared.Storage.Locations
{
    public class LocationServiceChangeGenerator
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly GroupServiceChangeGenerator _groupServiceChangeGenerator;
        private readonly ActivityServiceChangeGenerator _activityServiceChangeGenerator;

        public LocationServiceChangeGenerator(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase,
            GroupServiceChangeGenerator groupServiceChangeGenerator,
            ActivityServiceChangeGenerator activityServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
            _groupServiceChangeGenerator = groupServiceChangeGenerator;
            _activityServiceChangeGenerator = activityServiceChangeGenerator;
        }

        /// <summary>
        /// Overload with no selector: a null selector leaves archiveLocationGroup false, so this
        /// path always renames the existing group in place.
        /// </summary>
        public Task<Change[]> UpdateLocationGroupAsync(Timeline timeline,
            int groupId,
            string newName, KeyValuePair<string, object>[] fieldUpdates,
            Func<RandomSequence> getNextChangeId,
            Func<int> getNextEntityId,
            CancellationToken cancellationToken)
        {
            return UpdateLocationGroupAsync(timeline,
                groupId,
                newName, null, false, fieldUpdates,
                getNextChangeId,
                getNextEntityId,
                cancellationToken);
        }

        public async Task<Change[]> UpdateLocationGroupAsync(Timeline timeline,
            int groupId,
            string newName,
            Func<ActivityReportActivity, bool> activitySelector, bool assertAllActivitiesInRange, KeyValuePair<string, object>[] fieldUpdates,
            Func<RandomSequence> getNextChangeId,
            Func<int> getNextEntityId,
            CancellationToken cancellationToken)
        {
            // Set only when a selector is given, the group is not expired, and the selector leaves
            // out at least one activity. It decides between split-and-archive and the in-place
            // rename.
            var archiveLocationGroup = false;

            // Stays null unless the selector branch runs. The archive branch reads it, and that
            // branch is only reachable after it has been filled.
            ActivityReportActivity[] activitiesToUpdate = null;
            var changesContaining = await _timelineEntityService.GetExistingChangesAsync(
                    timeline, EntityTypes.Group, new[] { groupId },
                    cancellationToken)
                .ConfigureAwait(false);
            // No change for the id gives TimelineEntityNotFoundException. SingleOrDefault itself
            // throws if more than one change comes back for the id.
            var existingGroup = changesContaining.SingleOrDefault();
            if (existingGroup == null)
            {
                throw new TimelineEntityNotFoundException("Group doesn't exist");
            }
            // Defaults to false when the group's values lack the key. An expired group skips the
            // activity lookup and is always renamed in place.
            var isExpired = existingGroup.NewValues.GetValueOrDefault("isExpired", false);
            var newChanges = new List<Change>();
            if (activitySelector != null && !isExpired)
            {
                //look for existing activities
                //using _activityReportDatabase here may not be optimal solution
                //in case user is actively modifying timeline since activity report will not report this changes

                var allActivitiesInGroup = await _activityReportDatabase
                    .GetActivitiesByGroupIdsAsync(timeline.PublishKey, new[] { groupId },
                        cancellationToken)
                    .ConfigureAwait(false);

                //find all activities in selection
                activitiesToUpdate = allActivitiesInGroup.Where(activitySelector).ToArray();
                // Example: the group has 5 activities and the selector matches 3; since 3 < 5, the
                // call either throws listing the 2 unmatched ids or splits the group. Matching all
                // 5, or a group with 0 activities (0 < 0 is false), falls through to the in-place
                // rename.
                if (activitiesToUpdate.Length < allActivitiesInGroup.Length)
                {
                    //not all activities in activity report database are in selection
                    if (assertAllActivitiesInRange)
                    {
                        // The exception carries the ids of the activities the selector rejected,
                        // so the caller can see what lies outside the range.
                        throw new TimelineEntityOutOfRangeException(
                            "Update is not possible because activities outside selection range exists",
                            allActivitiesInGroup.Except(activitiesToUpdate).Select(a => a.ActivityId).ToArray()
                        );
                    }

                    archiveLocationGroup = true;
                }
            }

            if (archiveLocationGroup)
            {
                //  - if partial selection, create new group with the same name
                // - if partial selection, update all found activities with new group id (save partial locations to new group id)
                // - archive old group
                var newGroup = EntityValues.CreateNonNullValues(new[] {
                    new KeyValuePair<string, object>("name", newName),
                    new KeyValuePair<string, object>("key", Guid.NewGuid().ToString())
                }.Union(fieldUpdates).ToArray());
                // The new group's values are the old group's values combined with newGroup through
                // AddOrReplaceWith. Because the change id is requested before the entity id, the
                // creation takes the next of each. The activity changes below point at this entity
                // id.
                var createTagChange = Change.CreateNew(getNextChangeId(), EntityTypes.Group, getNextEntityId(),
                    existingGroup.NewValues.AddOrReplaceWith(newGroup));
                newChanges.Add(createTagChange);

                // Maps each kept activity id to a single groupId value naming the new group.
                // ToDictionary throws if the report returned the same activity id twice.
                var changesForActivities = activitiesToUpdate.ToDictionary(a => a.ActivityId,
                    a =>
                        new EntityValues(
                            new KeyValuePair<string, object>("groupId", createTagChange.EntityId)
                        ));

                // Activity changes draw their change ids after the group creation, so in the
                // result they follow the group they reference.
                var activityChanges = await _activityServiceChangeGenerator.UpdateActivitiesAsync(timeline, changesForActivities,
                    getNextChangeId, cancellationToken
                ).ConfigureAwait(false);
                newChanges.AddRange(activityChanges);

                // Operations are looked up by the timeline schema's type name; the same lookup
                // supplies Rename in the other branch.
                var locationOperations = ChangeLogSchemaOperations.LocationGroup(timeline.Schema.Type.Name);

                // Keys the old group by its entity id with only the archive values, so its other
                // fields are not touched by this change.
                var changesToArchiveGroup = new[] {existingGroup}.ToDictionary(g => g.EntityId, g => new EntityValues(locationOperations.Archive()));

                var groupChanges = await _groupServiceChangeGenerator.UpdateGroupsAsync(
                    timeline,
                    changesToArchiveGroup,
                    false,
                    getNextChangeId,
                    cancellationToken).ConfigureAwait(false);

                // Archiving is added last: after the new group and the moved activities.
                newChanges.AddRange(groupChanges);

            }
            else
            {
                //  - update group and parent with full selection
                //or
                // - update just group since activities are not present.
                var changes = new[] {existingGroup}.ToDictionary(g => g.EntityId, g => new EntityValues(
                    ChangeLogSchemaOperations.LocationGroup(timeline.Schema.Type.Name).Rename(null, newName)
                        .Union(fieldUpdates)
                ));

                // Renames the existing group with null as Rename's first argument and the field
                // updates merged into the same values. Activities keep their group id because the
                // group itself is kept.
                var groupChanges = await _groupServiceChangeGenerator.UpdateGroupsAsync(
                    timeline,
                    changes,
                    false,
                    getNextChangeId,
                    cancellationToken).ConfigureAwait(false);
                newChanges.AddRange(groupChanges);
            }





            // Order is group creation, activity moves, then archive; or a single rename batch. An
            // empty list is possible only if the group generators return nothing.
            return newChanges.ToArray();
        }
    }
}
