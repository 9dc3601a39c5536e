/*
 * Builds arrays of change-log Change records for edits to tags and tag lists on a timeline. Tags
 * are Group entities and tag lists are group lists. Most methods forward to the group or
 * group-list change generators. The two rename methods first look up existing entities, through
 * the entity service or the activity report database, and then decide which changes to emit.
 * Change ids come from the caller's getNextChangeId and new entity ids from getNextEntityId, and
 * both are drawn in the order the changes are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Tags;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;

namespace Shared.Storage.Tagging;
public class TagServiceChangeGenerator
{
    private readonly TimelineEntityService _timelineEntityService;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly GroupListServiceChangeGenerator _groupListServiceChangeGenerator;
    private readonly GroupServiceChangeGenerator _groupServiceChangeGenerator;
    private readonly ITimelineService _timelineService;

    public TagServiceChangeGenerator(TimelineEntityService timelineEntityService,
        IActivityReportDatabase activityReportDatabase, GroupListServiceChangeGenerator groupListServiceChangeGenerator,
        GroupServiceChangeGenerator groupServiceChangeGenerator, ITimelineService timelineService)
    {
        _timelineEntityService = timelineEntityService;
        _activityReportDatabase = activityReportDatabase;
        _groupListServiceChangeGenerator = groupListServiceChangeGenerator;
        _groupServiceChangeGenerator = groupServiceChangeGenerator;
        _timelineService = timelineService;
    }

    public async Task<Change[]> RenameTagsAsync(Timeline timeline, int[] tagIds, string newName, bool merge,
        Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
    {
        // Empty input returns before the name is validated, so an invalid name with no ids does
        // not throw.
        if (!tagIds.Any()) return new Change[0];

        if (!TagUtil.IsValidTag(newName)) throw new ArgumentException("Invalid tag name: " + newName);

        // Loads the current change record for each tag id; its NewValues hold the key that is
        // compared with the new name.
        var existingTagChanges = await _timelineEntityService.GetExistingChangesAsync(timeline,
          EntityTypes.Group, tagIds, cancellationToken).ConfigureAwait(false);

        var changes = new List<Change>();

        // Picks the surviving tag. The first choice is a renamed tag whose key already equals
        // newName, ignoring case. Next is an existing tag anywhere on the timeline keyed newName.
        // Otherwise it is the first renamed tag. Example: renaming ids 3 and 7 to "Work" when tag
        // 7 is keyed "work" keeps 7.
        var tagChangeToKeep = existingTagChanges.FirstOrDefault(c => GetKey(c.NewValues).EqualsIgnoringCase(newName)) ??
            (await _timelineEntityService.GetExistingChangesAsync(timeline,
              EntityTypes.Group, new[] { newName }, cancellationToken).ConfigureAwait(false)).SingleOrDefault() ??
            existingTagChanges.First();

        // Rename replaces both key and name, so a case-only change such as "work" to "Work" still
        // yields an update when CreateUpdate returns one.
        var rename = Rename(tagChangeToKeep, newName, getNextChangeId);
        if (rename != null)
        {
            changes.Add(rename);
        }

        // Every renamed tag other than the survivor is a duplicate to fold into it.
        var duplicates = existingTagChanges.Where(c => c.EntityId != tagChangeToKeep.EntityId).ToArray();
        if (duplicates.Any())
        {
            // Merge is required only when the survivor is a tag outside the renamed set. Example:
            // renaming 3 and 7 to "Work" while tag 9 is already keyed "Work", with merge false,
            // throws listing ids 9, 3 and 7.
            if (!merge && !existingTagChanges.Contains(tagChangeToKeep))
                throw new TimelineEntityMergeRequiredException("Rename would create duplicate tags.",
                    new[] { tagChangeToKeep.EntityId }.Union(duplicates.Select(c => c.EntityId)).ToArray());

            // Tag lists that contain duplicates are repointed at the survivor, and these changes
            // are added before the deletes below.
            changes.AddRange(await _groupListServiceChangeGenerator.ReplaceGroupsInGroupListsAsync(timeline,
                duplicates.Select(c => c.EntityId).ToArray(), tagChangeToKeep.EntityId,
                true, null, getNextChangeId, cancellationToken).ConfigureAwait(false));

            // Each duplicate gets its own delete change with a fresh change id.
            changes.AddRange(duplicates.Select(c => c.CreateDelete(getNextChangeId())));
        }

        return changes.ToArray();
    }

    public async Task<Change[]> RenameTagListsAsync(Timeline timeline, Tuple<int, string>[] tagListTagCombinations,
        bool transferColorIfNewGroupList, bool merge, Func<RandomSequence> getNextChangeId,
        Func<int> getNextEntityId, CancellationToken cancellationToken)
    {
        if (!tagListTagCombinations.Any()) return new Change[0];

        // Gathers the single tags from every combination string, so each tag is looked up and
        // created at most once.
        var tags = TagUtil.GetAllSingleTagsInSingleCasing(tagListTagCombinations.Select(t => t.Item2));

        var existingGroups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, tags, cancellationToken)
            .ConfigureAwait(false);
        // The case-insensitive map makes "Work" and "work" resolve to the same group id.
        var tagIdByKey = existingGroups.ToDictionary(kv => kv.Key, kv => kv.GroupId, StringComparer.OrdinalIgnoreCase);

        var changes = new List<Change>();

        // The color is read before any tag is created. GetGroupListDisplayColor throws unless
        // every combination string is identical.
        var groupListColor = transferColorIfNewGroupList
          ? await GetGroupListDisplayColor(timeline, tagListTagCombinations, cancellationToken).ConfigureAwait(false)
          : null;

        // Each tag with no existing group gets a create change with a new entity id. The id is
        // added to the map so the lookup below finds it.
        foreach (var t in tags.Where(t => !tagIdByKey.ContainsKey(t)))
        {
            var change = Change.CreateNew(getNextChangeId(), EntityTypes.Group,
              getNextEntityId(), CreateTagValues(t));
            changes.Add(change);
            tagIdByKey.Add(t, change.EntityId);
        }

        // Maps each tag list id to the group ids of its new combination; a tag list id that
        // appears twice makes ToDictionary throw.
        var newTagIdsByGroupListId = tagListTagCombinations.ToDictionary(kv => kv.Item1,
            kv => TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(kv.Item2).Select(t => tagIdByKey[t]).ToArray());

        changes.AddRange(await _groupListServiceChangeGenerator.UpdateGroupListGroups(timeline,
          newTagIdsByGroupListId, merge, groupListColor, getNextChangeId, cancellationToken).ConfigureAwait(false));

        return changes.ToArray();
    }

    public Task<Change[]> UpdateTagsListsAsync(Timeline timeline,
        IReadOnlyDictionary<int, EntityValues> updatedValues, Func<RandomSequence> getNextChangeId,
        CancellationToken cancellationToken)
    {
        return _groupListServiceChangeGenerator.UpdateGroupListsAsync(timeline, updatedValues, getNextChangeId, cancellationToken);
    }

    public Task<Change[]> DeleteTagListsAsync(Timeline timeline, int[] tagListIds,
        Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
    {
        return _groupListServiceChangeGenerator.DeleteGroupListsAsync(timeline, tagListIds,
            true, getNextChangeId, cancellationToken);
    }

    /// <summary>
    /// The ids passed as tagListIds are forwarded as the group ids to delete.
    /// </summary>
    public Task<Change[]> DeleteTagsAsync(Timeline timeline, int[] tagListIds,
        Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
    {
        return _groupServiceChangeGenerator.DeleteGroupsAsync(timeline, tagListIds,
          true, true, getNextChangeId, cancellationToken);
    }

    /// <summary>
    /// Builds two batches: tag list color changes first, then tag changes. Each tag's Item1 is the
    /// color and Item2 its skip-color flag, and the two operations are joined into one EntityValues
    /// per tag.
    /// </summary>
    public async Task<Change[]> ChangeTagListsColorAsync(Timeline timeline,
        IReadOnlyDictionary<int, string> newGroupListColors, IReadOnlyDictionary<int, Tuple<string, bool>> newGroupColors,
        Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
    {
        var changes = new List<Change>();

        changes.AddRange(await _groupListServiceChangeGenerator.UpdateGroupListsAsync(timeline,
          newGroupListColors.ToDictionary(d => d.Key, d => new EntityValues(
            ChangeLogSchemaOperations.GroupList(timeline.Schema.Type.Name).ChangeColor(d.Value))),
          getNextChangeId, cancellationToken).ConfigureAwait(false));

        changes.AddRange(await _groupServiceChangeGenerator.UpdateGroupsAsync(timeline,
          newGroupColors.ToDictionary(d => d.Key,
            d => new EntityValues(
              ChangeLogSchemaOperations.TagGroup(timeline.Schema.Type.Name).ChangeColor(d.Value.Item1).Concat(
                ChangeLogSchemaOperations.TagGroup(timeline.Schema.Type.Name).SkipColor(d.Value.Item2)))),
            getNextChangeId, cancellationToken).ConfigureAwait(false));

        return changes.ToArray();
    }

    public Task<Change[]> CleanTagListsAsync(Timeline timeline,
        Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
    {
        return _groupListServiceChangeGenerator.CleanGroupListsAsync(timeline, getNextChangeId, cancellationToken);
    }

    /// <summary>
    /// Finds the first tag list that has a color, in the order of the given ids. If none has one,
    /// it takes the color of the first tag in those lists whose SkipColor is false, or null if
    /// there is none. Example: lists 5 (no color) and 8 (colored) give list 8's color.
    /// </summary>
    private async Task<string?> GetGroupListDisplayColor(Timeline timeline,
        Tuple<int, string>[] tagListTagCombinations, CancellationToken cancellationToken)
    {
        if (tagListTagCombinations.Select(gl => gl.Item2).Distinct().Count() != 1)
            throw new InvalidOperationException(
              "Getting tag list display color is only supported for renames into single tag list.");

        var tagListIds = tagListTagCombinations.Select(gl => gl.Item1).ToArray();

        // The ordering by position in tagListIds makes "first" follow the caller's order rather
        // than the order the database returns.
        var groupLists = (await _activityReportDatabase.EntityReportDatabase
          .GetGroupListsAsync(timeline.PublishKey, tagListIds, cancellationToken).ConfigureAwait(false)).OrderBy(gl => Array.IndexOf(tagListIds, gl.GroupListId)).ToArray();

        var groupList = groupLists.FirstOrDefault(gl => gl.Color != null);

        if (groupList != null)
            return groupList.Color;

        // Tag records are fetched only when no list has its own color.
        var reportGroupsById = (await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey,
          groupLists.SelectMany(gl => gl.GroupIds).Distinct().ToArray(), cancellationToken).ConfigureAwait(false))
          .ToDictionary(g => g.GroupId, g => g);

        return groupLists.SelectMany(gl => gl.GroupIds.Select(g => reportGroupsById[g])).FirstOrDefault(g => !g.SkipColor)?.Color;
    }

    private EntityValues CreateTagValues(string name)
    {
        // A new tag uses the name as both key and name. The color generator gets the lowercased
        // name, so its input does not depend on casing.
        return EntityValues.CreateNonNullValues(
          new KeyValuePair<string, object>("key", name),
          new KeyValuePair<string, object>("name", name),
          new KeyValuePair<string, object>("color",
            ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(name.ToLowerInvariant()))));
    }

    private string GetKey(EntityValues entityValues)
    {
        // The null-forgiving operator relies on every tag entity having a key value.
        return entityValues.GetValue<string>("key")!;
    }

    private Change? Rename(Change change, string newName, Func<RandomSequence> getNextChangeId)
    {
        // getNextChangeId is passed through without being called, so CreateUpdate decides whether
        // to draw a change id.
        return change.CreateUpdate(getNextChangeId, change.NewValues.AddOrReplaceWith(
          new KeyValuePair<string, object>("key", newName), new KeyValuePair<string, object>("name", newName)));
    }
}
