/*
 * Turns edits to a timeline's activities into arrays of Change records: field updates, deletes,
 * cutting selected time ranges out of activities, moving activities to a new group or group list,
 * and undo changes for a run of changes. Most public methods load the existing change for each
 * affected entity through TimelineEntityService, then derive new changes from that change's
 * current NewValues. Change ids come from the caller's getNextChangeId delegate, one per produced
 * change, in the order the changes are built. The methods return the changes rather than applying
 * them. The helper class decides, from activity report data, which activities a selection
 * shortens, splits or removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Intervals;
using JetBrains.Annotations;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.TimelineEntities
{
    public class ActivityServiceChangeGenerator
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly IActivityReader _activityReader;
        private readonly ITimelineService _timelineService;

        public ActivityServiceChangeGenerator(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase, IActivityReader activityReader, ITimelineService timelineService)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
            _activityReader = activityReader;
            _timelineService = timelineService;
        }

        /// <summary>
        /// Returns an empty array without querying when there is nothing to update. Only ids that
        /// have an existing activity change get an update, because UpdateActivities iterates the
        /// loaded changes, not the dictionary keys.
        /// </summary>
        public async Task<Change[]> UpdateActivitiesAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            if (!updatedValues.Any())
            {
                return new Change[0];
            }

            Change[] existingActivityChangesToUpdateArray = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Activity, updatedValues.Keys.ToArray(), cancellationToken).ConfigureAwait(false);

            return UpdateActivities(existingActivityChangesToUpdateArray, updatedValues, getNextChangeId);
        }

        /// <summary>
        /// Ids with no existing activity change produce no delete.
        /// </summary>
        public async Task<Change[]> DeleteActivitiesAsync(Timeline timeline, int[] activityIds, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            if (!activityIds.Any())
            {
                return new Change[0];
            }

            Change[] existingActivityChangesToDeleteArray = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Activity, activityIds, cancellationToken).ConfigureAwait(false);
            return DeleteActivities(existingActivityChangesToDeleteArray, getNextChangeId);
        }

        /// <summary>
        /// Same as the id overload, but it looks the changes up by change id with an overload that
        /// takes no entity type.
        /// </summary>
        public async Task<Change[]> DeleteActivitiesAsync(Timeline timeline, RandomSequence[] activityChangeIds, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            if (!activityChangeIds.Any())
            {
                return new Change[0];
            }

            Change[] existingActivityChangesToDeleteArray = await _timelineEntityService.GetExistingChangesAsync(timeline, activityChangeIds, cancellationToken).ConfigureAwait(false);

            // One new change id is drawn per loaded change, in load order.
            return existingActivityChangesToDeleteArray
                .Select(c => c.CreateDelete(getNextChangeId())).ToArray();
        }

        /// <summary>
        /// Reads every activity between the earliest selection start and the latest selection end.
        /// An empty selections array makes Min throw. The helper then sorts the pieces into
        /// creates, updates and deletes.
        /// </summary>
        public async Task<Change[]> DeleteActivitiesAsync(Timeline timeline, Interval<DateTime>[] selections, Func<RandomSequence> getNextChangeId, Func<int> getNextEntityId, CancellationToken cancellationToken)
        {
            ActivityReportActivity[] activities = (await _activityReader.GetActivitiesAsync(timeline, selections.Min(s => s.Start), selections.Max(s => s.End), false, cancellationToken).ConfigureAwait(false)).Activities.Values.ToArray();

            Dictionary<ChangeType, Tuple<int, DateTimeOffset, DateTimeOffset>[]> changeOperations = ActivityServiceChangeGeneratorHelper.GetDeleteActivitiesInSelectionChangeOperations(activities, selections);

            List<Change> changes = new List<Change>();

            //load changes for activities to update
            Change[] existingActivityChangesToUpdateArray = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Activity, activities.Select(c => c.ActivityId).ToArray(), cancellationToken).ConfigureAwait(false);
            // Each activity id must have exactly one existing change: a duplicate makes
            // ToDictionary throw, and a missing one makes the create lookup below throw.
            Dictionary<int, Change> existingActivityChangesById = existingActivityChangesToUpdateArray.ToDictionary(c => c.EntityId, c => c);

            //create new activities
            IEnumerable<Change> newActivityChanges = changeOperations[ChangeType.Create]
                .Select(c =>
                    {
                        // Each extra piece left after cutting becomes a new activity. It copies
                        // all of the source activity's current values, with only the time interval
                        // replaced. For example, 9:00–12:00 cut by 10:00–11:00 leaves 9–10 as the
                        // update and 11–12 as this new entity.
                        RandomSequence nextChangeId = getNextChangeId();
                        int nextEntityId = getNextEntityId();
                        return Change.CreateNew(nextChangeId, EntityTypes.Activity, nextEntityId, existingActivityChangesById[c.Item1].NewValues.AddOrReplaceWith(ActivityTimeInterval.CreateValidOrNull(c.Item2, c.Item3).CreateFieldValue()));
                    }
                );

            // The Select is lazy, so ids are drawn here. Creates take their change ids first, then
            // updates, then deletes.
            changes.AddRange(newActivityChanges);

            //update existing activities
            Dictionary<int, EntityValues> updatedValues = changeOperations[ChangeType.Update].ToDictionary(a => a.Item1, a => new EntityValues(ActivityTimeInterval.CreateValidOrNull(a.Item2, a.Item3).CreateFieldValue()));
            Change[] updateChanges = UpdateActivities(existingActivityChangesById.Where(c => updatedValues.ContainsKey(c.Key)).Select(c => c.Value).ToArray(), updatedValues, getNextChangeId);
            changes.AddRange(updateChanges);

            //delete existing activities
            IEnumerable<int> activityIdsToDelete = changeOperations[ChangeType.Delete].Select(c => c.Item1);
            Change[] deleteChanges = DeleteActivities(existingActivityChangesById.Where(c => activityIdsToDelete.Contains(c.Key)).Select(c => c.Value).ToArray(), getNextChangeId);
            changes.AddRange(deleteChanges);

            return changes.ToArray();
        }

        /// <summary>
        /// The report database, queried by PublishKey, picks the activities whose group list is any
        /// of the old ids. An activity that appears twice makes ToDictionary throw. An activity
        /// with no existing change yields no update.
        /// </summary>
        public async Task<Change[]> ReplaceActivitiesGroupListAsync(Timeline timeline, int[] oldGroupListIds, int newGroupListId, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            IEnumerable<ActivityReportActivity> reportActivities = await _activityReportDatabase.GetActivitiesByGroupListIdsAsync(timeline.PublishKey, oldGroupListIds, cancellationToken).ConfigureAwait(false);
            Dictionary<int, EntityValues> updatedValues = reportActivities.ToDictionary(a => a.ActivityId, a => new EntityValues(new KeyValuePair<string, object>("groupListId", newGroupListId)));
            Change[] result = await UpdateActivitiesAsync(timeline, updatedValues, getNextChangeId, cancellationToken).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Same as the group-list variant, but it sets the groupId field.
        /// </summary>
        public async Task<Change[]> ReplaceActivitiesGroupsAsync(Timeline timeline, int[] oldGroupIds, int newGroupId, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            IEnumerable<ActivityReportActivity> reportActivities = await _activityReportDatabase.GetActivitiesByGroupIdsAsync(timeline.PublishKey, oldGroupIds, cancellationToken).ConfigureAwait(false);
            Dictionary<int, EntityValues> updatedValues = reportActivities.ToDictionary(a => a.ActivityId, a => new EntityValues(new KeyValuePair<string, object>("groupId", newGroupId)));
            Change[] result = await UpdateActivitiesAsync(timeline, updatedValues, getNextChangeId, cancellationToken).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Undo is allowed only when the range starts exactly at its first change and ends at the
        /// timeline's last change, so only the latest run of changes can be undone. Every other
        /// case, including a null range or an empty range, returns an empty array.
        /// </summary>
        [ItemNotNull]
        public async Task<Change[]> CreateUndoChangesAsync(Timeline timeline, RandomSequenceRange undoRange, CancellationToken cancellationToken)
        {
            if (undoRange == null)
            {
                return new Change[0];
            }

            // int.MaxValue as the limit fetches every change in the range.
            TimelineChanges timelineChanges = await _timelineService.GetChangesAsync(timeline.TimelineKey, undoRange.From.Sequence, undoRange.To.Sequence, int.MaxValue, cancellationToken).ConfigureAwait(false);

            if (!timelineChanges.Changes.Any())
            {
                return new Change[0];
            }

            if (!timelineChanges.Changes.First().ChangeId.Equals(undoRange.From))
            {
                return new Change[0];
            }

            if (!timelineChanges.Timeline.GetLastChangeId().Equals(undoRange.To))
            {
                return new Change[0];
            }

            /*
             *                                    entityId Map
             *                                    |   |
             *  ~~~~~--+-~~~~~~-~-~~~~------------o---+-------~-~~~~---|
             *         +-changeId map    |
             *         |// // // // // // //    //|
             *         ^                          ^
             *       undo                 undo (target)
             */

            RandomSequence nextChangeId = timelineChanges.Timeline.GetLastChangeId();
            // Maps the id of an entity deleted inside the range to the id of the entity that
            // re-creates it. Later values that refer to the old id are rewritten to the new one.
            Dictionary<int, int> entityIdMap = new Dictionary<int, int>();
            List<Change> undoChanges = new List<Change>();

            //loop undo in reverse
            int nextEntityId = timeline.EntityId;
            // Walks newest to oldest. A delete is undone, and its id mapped, before any older
            // change that refers to that entity is rewritten.
            foreach (Change timelineChange in timelineChanges.Changes.Reverse())
            {
                // Rewrites entity-id references in the values, as the schema for that entity type
                // defines them, using the ids mapped so far.
                EntityValues mapRelationNewValues = timelineChange.NewValues.UpdateEntityIds(timeline.Schema.EntityTypes[timelineChange.EntityType], entityIdMap);

                if (timelineChange.ChangeType == ChangeType.Delete)
                {
                    // A delete is undone by creating a new entity with the delete change's mapped
                    // NewValues. The Add throws if the same entity id is deleted twice within the
                    // range.
                    undoChanges.Add(new Change(nextChangeId = nextChangeId.Next(), ChangeType.Create, timelineChange.EntityType, nextEntityId = nextEntityId + 1, EntityValues.Empty, mapRelationNewValues, true, createdUtcTime: timelineChange.CreatedUtcTime));
                    entityIdMap.Add(timelineChange.EntityId, nextEntityId);
                }
                else
                {
                    EntityValues mapRelationOldValues = timelineChange.OldValues.UpdateEntityIds(timeline.Schema.EntityTypes[timelineChange.EntityType], entityIdMap);
                    // Other changes are rebuilt with mapped old and new values, then CreateUndo
                    // turns them around under the next change id.
                    undoChanges.Add(new Change(timelineChange.ChangeId, timelineChange.ChangeType, timelineChange.EntityType, timelineChange.EntityId, mapRelationOldValues, mapRelationNewValues, false, createdUtcTime: timelineChange.CreatedUtcTime)
                        .CreateUndo(nextChangeId = nextChangeId.Next()));
                }
            }

            return undoChanges.ToArray();
        }

        /// <summary>
        /// Merges each change's update into its current NewValues. The caller must pass only
        /// changes whose EntityId is a key of updatedValues, or the indexer throws. CreateUpdate
        /// receives the id delegate itself, and any null it returns is dropped.
        /// </summary>
        private Change[] UpdateActivities(Change[] existingActivityChangesToUpdate, IReadOnlyDictionary<int, EntityValues> updatedValues, Func<RandomSequence> getNextChangeId)
        {
            return existingActivityChangesToUpdate
                .Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.AddOrReplaceWith(updatedValues[c.EntityId])))
                .Where(c => c != null)
                .ToArray();
        }

        private Change[] DeleteActivities(Change[] existingActivityChangesToDelete, Func<RandomSequence> getNextChangeId)
        {
            return existingActivityChangesToDelete
                .Select(c => c.CreateDelete(getNextChangeId.Invoke()))
                .ToArray();
        }
    }

    public static class ActivityServiceChangeGeneratorHelper
    {
        [Pure]
        [MustUseReturnValue]
        public static Dictionary<ChangeType, Tuple<int, DateTimeOffset, DateTimeOffset>[]> GetDeleteActivitiesInSelectionChangeOperations(IEnumerable<ActivityReportActivity> activities, IEnumerable<Interval<DateTime>> selections)
        {
            List<Tuple<int, DateTimeOffset, DateTimeOffset>> newActivities = new List<Tuple<int, DateTimeOffset, DateTimeOffset>>();
            List<Tuple<int, DateTimeOffset, DateTimeOffset>> updated = new List<Tuple<int, DateTimeOffset, DateTimeOffset>>();
            List<Tuple<int, DateTimeOffset, DateTimeOffset>> deleted = new List<Tuple<int, DateTimeOffset, DateTimeOffset>>();

            //loop overlaping
            foreach (Tuple<ActivityReportActivity, Interval<DateTime>[]> activitySelectionOverlap in activities.GetOverlaps(selections.Select(s => new Interval<DateTime>(s.Start, s.End)), a => a.StartTime.DateTime, a => a.EndTime.DateTime, s => s.Start, s => s.End).ToArray())
            {
                //loop pairs
                ActivityReportActivity activity = activitySelectionOverlap.Item1;
                Interval<DateTime>[] overlappingSelections = activitySelectionOverlap.Item2;

                Interval<DateTime> timeInterval = Interval.Create(activity.StartTime.DateTime, activity.EndTime.DateTime);

                if (overlappingSelections.Length == 0)
                {
                    continue;
                }

                Interval<DateTime>[] activityPartsWithoutSelections = timeInterval.Subtract(overlappingSelections).ToArray();

                if (activityPartsWithoutSelections.Length == 0)
                {
                    // The delete path reads only Item1, so the MinValue times go unused.
                    deleted.Add(new Tuple<int, DateTimeOffset, DateTimeOffset>(activity.ActivityId, DateTimeOffset.MinValue, DateTimeOffset.MinValue));
                    continue;
                }

                Interval<DateTime> updateInterval = activityPartsWithoutSelections.First();
                // The piece's start takes the activity's start offset and its end takes the end
                // offset. For example, the +02:00 start of a 9:00–12:00 activity stays on the
                // 9:00–10:00 piece.
                updated.Add(new Tuple<int, DateTimeOffset, DateTimeOffset>(activity.ActivityId, new DateTimeOffset(updateInterval.Start, activity.StartTime.Offset), new DateTimeOffset(updateInterval.End, activity.EndTime.Offset)));

                foreach (Interval<DateTime> newInterval in activityPartsWithoutSelections.Skip(1))
                {
                    newActivities.Add(new Tuple<int, DateTimeOffset, DateTimeOffset>(activity.ActivityId, new DateTimeOffset(newInterval.Start, activity.StartTime.Offset), new DateTimeOffset(newInterval.End, activity.EndTime.Offset)));
                }
            }

            return new Dictionary<ChangeType, Tuple<int, DateTimeOffset, DateTimeOffset>[]>()
            {
                { ChangeType.Create, newActivities.ToArray() },
                { ChangeType.Update, updated.ToArray() }, 
                { ChangeType.Delete, deleted.ToArray() }
            };
        }
    }
}
