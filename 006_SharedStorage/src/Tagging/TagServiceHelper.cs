using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Intervals;
using Finkit.ManicTime.Shared.Tags;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.Generator;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Tagging
{
    /// <summary>
    /// The activity arithmetic of a tag save. Times are compared as local (wall-clock) times, as
    /// ActivityTimeInterval.LocalTimesIntersectWith does.
    /// </summary>
    public static class TagServiceHelper
    {
        /// <summary>
        /// Which activities to write and which to delete so that the activities to save stand
        /// beside the existing ones:
        /// - An activity to save that carries an id replaces that existing activity; when several
        ///   carry one id, the first keeps it and the others are new activities.
        /// - DoubleTag leaves other activities as they are; FillBlanks keeps only the parts of the
        ///   activities to save that no other activity covers; Overwrite cuts the time of the
        ///   activities to save out of the other activities that overlap them.
        /// - Activities with the same tag combination, notes and offset that overlap or touch are
        ///   joined into one, which keeps the id of the earliest of them that has one. Existing
        ///   activities that nothing saved touches are left as they are.
        /// Activities equal to the existing activity of their id are not written.
        /// </summary>
        public static TagServiceActivityUpdates GetActivityUpdates(TagActivityToSave[] existingActivities, TagActivityToSave[] activitiesToSave, TagMode newActivityTagMode)
        {
            var existingById = existingActivities.ToDictionary(a => a.ActivityId.Value);
            var saving = activitiesToSave
                .Select((a, i) => a.ActivityId != null && activitiesToSave.Take(i).Any(p => p.ActivityId == a.ActivityId) ? WithInterval(a, null, a.TimeInterval) : a)
                .ToList();
            var replacedIds = saving.Where(a => a.ActivityId.HasValue).Select(a => a.ActivityId.Value).ToHashSet();
            var others = existingActivities.Where(a => !replacedIds.Contains(a.ActivityId.Value)).ToList();

            if (newActivityTagMode == TagMode.FillBlanks)
                saving = saving.SelectMany(a => CutOut(a, others)).ToList();
            else if (newActivityTagMode == TagMode.Overwrite)
                others = others.SelectMany(a => CutOut(a, saving)).ToList();

            var untouched = new HashSet<TagActivityToSave>(existingActivities.Where(others.Contains));
            var result = others.Concat(saving)
                .GroupBy(a => new TagActivityToSaveKey(a.TagCombination, a.Notes, a.TimeInterval.Offset))
                .SelectMany(g => Join(g, untouched))
                .ToArray();

            var resultIds = result.Where(a => a.ActivityId.HasValue).Select(a => a.ActivityId.Value).ToHashSet();
            return new TagServiceActivityUpdates(
                result.Where(a => !IsUnchanged(a, a.ActivityId == null ? null : existingById.GetValueOrDefault(a.ActivityId.Value))).ToArray(),
                existingById.Keys.Where(id => !resultIds.Contains(id)).ToArray());
        }

        /// <summary>
        /// The changes of the updates, with change ids after lastChangeId and new entity ids after
        /// lastEntityId. A tag or tag combination that is in neither cache gets a new group or
        /// group list (coloured from the given colours, a tag otherwise from its name); the new
        /// ones are added to the caches. A new group or group list comes before the first
        /// activity that uses it. Activities are named by their tag combination.
        /// </summary>
        public static Change[] CreateChanges(TagServiceActivityUpdates activityUpdates, Change[] existingChanges, int lastEntityId, RandomSequence lastChangeId,
            Dictionary<string, ReportGroup> groupByKey, Dictionary<string, ReportGroupList> groupListByKey,
            Dictionary<string, GroupColor> colorByGroupKey, Dictionary<string, string> colorByGroupListKey)
        {
            var changes = new List<Change>();
            var changeId = lastChangeId ?? RandomSequence.Zero;
            var entityId = lastEntityId;
            var existingById = existingChanges.ToDictionary(c => c.EntityId);

            ReportGroup GetOrCreateGroup(string tag)
            {
                var group = groupByKey.GetValueOrDefault(tag);
                if (group != null)
                    return group;
                var color = colorByGroupKey.GetValueOrDefault(tag);
                var values = EntityValues.CreateNonNullValues(
                    new KeyValuePair<string, object>("key", tag),
                    new KeyValuePair<string, object>("name", tag),
                    new KeyValuePair<string, object>("color", color?.Color ?? RandomColorGenerator.GetRandomColor(tag.ToLowerInvariant()).ToRgbString()),
                    new KeyValuePair<string, object>("skipColor", color?.SkipColor));
                var change = Change.CreateNew(changeId = changeId.Next(), EntityTypes.Group, ++entityId, values);
                changes.Add(change);
                return groupByKey[tag] = ReportEntityTranslator.CreateGroup(change.EntityId, change.ChangeId, ReportGroupType.Tag, values);
            }

            ReportGroupList GetOrCreateGroupList(string tagCombination)
            {
                var groupList = groupListByKey.GetValueOrDefault(tagCombination);
                if (groupList != null)
                    return groupList;
                var groups = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination).Select(GetOrCreateGroup).ToArray();
                var values = EntityValues.CreateNonNullValues(
                    new KeyValuePair<string, object>("color", colorByGroupListKey.GetValueOrDefault(tagCombination)),
                    new KeyValuePair<string, object>("groupIds", groups.Select(g => g.GroupId).ToArray()));
                var change = Change.CreateNew(changeId = changeId.Next(), EntityTypes.GroupList, ++entityId, values);
                changes.Add(change);
                groupList = ReportEntityTranslator.CreateGroupList(change.EntityId, change.ChangeId, ReportGroupType.Tag, values, id => groups.First(g => g.GroupId == id));
                return groupListByKey[groupList.Key] = groupList;
            }

            foreach (var activity in activityUpdates.ActivitiesToSave)
            {
                var groupList = GetOrCreateGroupList(activity.TagCombination);
                var values = new EntityValues(
                    new KeyValuePair<string, object>("name", groupList.Key),
                    new KeyValuePair<string, object>("groupListId", groupList.GroupListId),
                    new KeyValuePair<string, object>("notes", activity.Notes),
                    activity.TimeInterval.CreateFieldValue());
                var change = activity.ActivityId == null
                    ? Change.CreateNew(changeId = changeId.Next(), EntityTypes.Activity, ++entityId, values.RemoveNullValues())
                    : existingById[activity.ActivityId.Value].CreateUpdate(() => changeId = changeId.Next(),
                        existingById[activity.ActivityId.Value].NewValues.AddOrReplaceWith(values).RemoveNullValues());
                if (change != null)
                    changes.Add(change);
            }

            changes.AddRange(activityUpdates.ActivitiesToDelete.Select(id => existingById[id].CreateDelete(changeId = changeId.Next())));
            return changes.ToArray();
        }

        /// <summary>
        /// The parts of the activity that none of the other activities cover; the first part keeps
        /// the id. An activity that overlaps none of them stays as it is.
        /// </summary>
        private static IEnumerable<TagActivityToSave> CutOut(TagActivityToSave activity, IEnumerable<TagActivityToSave> others)
        {
            var overlapping = others.Where(o => o.TimeInterval.LocalTimesIntersectWith(activity.TimeInterval)).Select(GetInterval).ToArray();
            if (overlapping.Length == 0)
                return new[] { activity };
            return GetInterval(activity).Subtract(overlapping)
                .Select((part, i) => WithInterval(activity, i == 0 ? activity.ActivityId : null, ToActivityTimeInterval(part, activity.TimeInterval.Offset)));
        }

        /// <summary>
        /// Activities of one key, joined where they overlap or touch. A run made only of untouched
        /// existing activities is left as it is.
        /// </summary>
        private static IEnumerable<TagActivityToSave> Join(IEnumerable<TagActivityToSave> activities, HashSet<TagActivityToSave> untouched)
        {
            var runs = new List<List<TagActivityToSave>>();
            foreach (var activity in activities.OrderBy(a => a.TimeInterval.StartLocal))
            {
                if (runs.Count > 0 && activity.TimeInterval.StartLocal <= runs.Last().Max(a => a.TimeInterval.EndLocal))
                    runs.Last().Add(activity);
                else
                    runs.Add(new List<TagActivityToSave> { activity });
            }

            foreach (var run in runs)
            {
                if (run.Count == 1 || run.All(untouched.Contains))
                {
                    foreach (var activity in run)
                        yield return activity;
                    continue;
                }

                var first = run[0];
                var interval = Interval.Create(first.TimeInterval.StartLocal, run.Max(a => a.TimeInterval.EndLocal));
                yield return WithInterval(first, run.FirstOrDefault(a => a.ActivityId.HasValue)?.ActivityId, ToActivityTimeInterval(interval, first.TimeInterval.Offset));
            }
        }

        private static bool IsUnchanged(TagActivityToSave activity, TagActivityToSave existing)
        {
            return existing != null
                   && activity.TagCombination == existing.TagCombination
                   && activity.Notes == existing.Notes
                   && activity.TimeInterval.StartLocal == existing.TimeInterval.StartLocal
                   && activity.TimeInterval.EndLocal == existing.TimeInterval.EndLocal
                   && activity.TimeInterval.Offset == existing.TimeInterval.Offset;
        }

        private static TagActivityToSave WithInterval(TagActivityToSave activity, int? activityId, ActivityTimeInterval timeInterval)
        {
            return new TagActivityToSave(activityId, activity.TagCombination, activity.Notes, timeInterval);
        }

        private static Interval<DateTime> GetInterval(TagActivityToSave activity)
        {
            return Interval.Create(activity.TimeInterval.StartLocal, activity.TimeInterval.EndLocal);
        }

        private static ActivityTimeInterval ToActivityTimeInterval(Interval<DateTime> interval, TimeSpan offset)
        {
            return ActivityTimeInterval.CreateValidOrNull(new DateTimeOffset(interval.Start, offset), new DateTimeOffset(interval.End, offset));
        }
    }
}
