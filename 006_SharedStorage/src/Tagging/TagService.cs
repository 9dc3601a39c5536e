/*
 * Saves, deletes, renames, recolours and cleans up tags on a tag timeline by turning each request
 * into change entities and appending them to the timeline. Activity saves use optimistic
 * concurrency. The activity report must first match the timeline's last change id. Existing
 * activities in the affected window are then diffed against the requested ones to produce adds and
 * deletes. Group and group list caches are built for the tags involved. Right before writing, the
 * report timestamp is checked again so that a concurrent write aborts the save instead of being
 * overwritten. Tag and tag list maintenance operations hand change generation to a change
 * generator and run it through the timeline entity service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.SystemInformation;
using Finkit.ManicTime.Shared.Tags;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;

namespace Shared.Storage.Tagging
{
    /// <summary>
    /// Stateless apart from its injected collaborators, so a caller may reuse one instance; every
    /// operation takes the timeline it works on as an argument.
    /// </summary>
    public class TagService
    {
        private readonly ITimelineService _timelineService;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly ReportService _reportService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        /// <summary>
        /// Reads the existing activities, with their groups and group lists, for a time window;
        /// used only when the caller does not pass them in.
        /// </summary>
        private readonly IActivityReader _activityReader;
        private readonly TimelineEntityService _timelineEntityService;
        /// <summary>
        /// Produces the change entities for tag and tag list rename, colour, clean and delete
        /// operations; this class only runs them through the entity service.
        /// </summary>
        private readonly TagServiceChangeGenerator _tagServiceChangeGenerator;

        public TagService(
            ITimelineService timelineService,
            IDeviceInfoReader deviceInfoReader,
            ReportService reportService,
            IActivityReportDatabase activityReportDatabase,
            IActivityReader activityReader,
            TimelineEntityService timelineEntityService,
            TagServiceChangeGenerator tagServiceChangeGenerator
        )
        {
            _timelineService = timelineService;
            _deviceInfoReader = deviceInfoReader;
            _reportService = reportService;
            _activityReportDatabase = activityReportDatabase;
            _activityReader = activityReader;
            _timelineEntityService = timelineEntityService;
            _tagServiceChangeGenerator = tagServiceChangeGenerator;
        }

        /// <summary>
        /// Expands one tag, notes and activity id over several intervals into one item per
        /// interval, all sharing the same values, and saves them with TagMode.DoubleTag against the
        /// report and activities the caller already read.
        /// </summary>
        public Task<SaveTagActivityResult> SaveTagActivityAsync(Timeline timeline, Report activityReport, ActivityReaderResult existingActivities, int? activityId, string tagCombination, string notes, ActivityTimeInterval[] timeIntervals, CancellationToken cancellationToken)
        {
            var tagActivityToSave = timeIntervals
                .Select(ti =>
                    new TagActivityToSave(activityId, tagCombination, notes, ti)
                )
                .ToArray();

            return SaveAsync(timeline, activityReport, existingActivities, tagActivityToSave, TagMode.DoubleTag, cancellationToken);
        }

        public Task<SaveTagActivityResult> SaveAsync(Timeline timeline, TagActivityToSave[] activitiesToSave, TagMode newActivityTagMode, CancellationToken cancellationToken)
        {
            // Reads one second beyond the requested intervals on each side. For example, intervals
            // 10:00–10:30 and 11:00–11:15 give a window of 09:59:59 to 11:15:01. An empty array
            // throws from Min here, before the empty check in the longer overload is reached.
            var from = activitiesToSave.Min(a => a.TimeInterval.StartLocal).AddSeconds(-1);
            var to = activitiesToSave.Max(a => a.TimeInterval.EndLocal).AddSeconds(1);

            return SaveAsync(timeline, activitiesToSave, newActivityTagMode, from, to, new Dictionary<string, GroupColor>(), new Dictionary<string, string>(), cancellationToken);
        }

        public Task<SaveTagActivityResult> SaveAsync(Timeline timeline, TagActivityToSave[] activitiesToSave, TagMode newActivityTagMode, Dictionary<string, GroupColor> colorByGroupKey, Dictionary<string, string> colorByGroupListKey, CancellationToken cancellationToken)
        {
            // Same one-second widening as the overload above, but it keeps the caller's colour
            // maps for any groups and group lists that get created.
            var from = activitiesToSave.Min(a => a.TimeInterval.StartLocal).AddSeconds(-1);
            var to = activitiesToSave.Max(a => a.TimeInterval.EndLocal).AddSeconds(1);

            return SaveAsync(timeline, activitiesToSave, newActivityTagMode, from, to, colorByGroupKey, colorByGroupListKey, cancellationToken);
        }

        /// <summary>
        /// 1. Reads activity report.
        /// 2. Reads existing activities from specified time frame.
        /// 3. Adds and deletes activities.
        /// 4. Adds group lists and groups which are needed for the saved activities.
        ///
        /// Update is carried out optimistically. This means that before saving any data we read existing activities between specified time interval.
        /// This data is used to calculate activity updates (adding and deleting new activities).
        /// 
        /// This means, that when timeline is updated concurrently, version conflicts may occur. If this is the case nothing is saved to the timeline and operation should be repeated.
        ///
        /// Group contains tag or tag combination. In cases where group exists it is used for all activities which are added.
        /// When new tag or tag combination is used then a group is also created.
        ///
        /// Saving tag combination which consists of 2 or more tags will also create group list which represents tag combination.
        /// </summary>
        public async Task<SaveTagActivityResult> SaveAsync(Timeline timeline, TagActivityToSave[] activitiesToSave, TagMode newActivityTagMode, DateTime existingActivitiesFromTime, DateTime existingActivitiesToTime, Dictionary<string, GroupColor> colorByGroupKey, Dictionary<string, string> colorByGroupListKey, CancellationToken cancellationToken)
        {
            // With nothing requested, returns the unchanged timeline with no changes and an empty
            // activity result, without touching the report or the database.
            if (!activitiesToSave.Any())
            {
                // nothing really to save.
                return new SaveTagActivityResult(timeline, new Change[0], new ActivityReaderResult());
            }

            // Waits up to five seconds for the activity report to catch up to the timeline's last
            // change id; it can still return a report that lags or is null, which is why the next
            // check exists.
            var activityReport = await _reportService.WaitForReportAsync(ReportNames.Get<ActivityReportGenerator>(), timeline.PublishKey, timeline.GetLastChangeId(), TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);

            // A null report also fails this check because its position compares unequal to the
            // last change id.
            if (!Equals(activityReport?.SubscriptionPosition, timeline.GetLastChangeId()))
            {
                // there is a delay between adding changes and report generation. This means that we did not wait for report generation long enough.
                throw new InvalidOperationException($"Report for timeline '{timeline.TimelineKey}' is not up-to-date. Timeline last change is '{timeline.GetLastChangeId()}', report subscription position is '{activityReport?.SubscriptionPosition}'.");
            }

            // Only activities inside the widened window are diffed, so activities outside it are
            // never changed by this save.
            var existingActivities = await _activityReader.GetActivitiesAsync(timeline, existingActivitiesFromTime, existingActivitiesToTime, false, cancellationToken).ConfigureAwait(false);

            // Hands over to the overload that works on already-read data, so both entry points
            // share the same diff-and-write path.
            return await SaveAsync(timeline, activityReport, existingActivities, activitiesToSave, newActivityTagMode, colorByGroupKey, colorByGroupListKey, cancellationToken).ConfigureAwait(false);
        }

        public Task<SaveTagActivityResult> SaveAsync(Timeline timeline, Report activityReport, ActivityReaderResult existingActivities, TagActivityToSave[] activitiesToSave, TagMode newActivityTagMode, CancellationToken cancellationToken)
        {
            return SaveAsync(timeline, activityReport, existingActivities, activitiesToSave, newActivityTagMode, new Dictionary<string, GroupColor>(), new Dictionary<string, string>(), cancellationToken);
        }

        public async Task<SaveTagActivityResult> SaveAsync(Timeline timeline, Report activityReport, ActivityReaderResult existingActivities, TagActivityToSave[] activitiesToSave, TagMode newActivityTagMode, Dictionary<string, GroupColor> colorByGroupKey, Dictionary<string, string> colorByGroupListKey, CancellationToken cancellationToken)
        {
            // Rejects a null timeline or one whose schema is not the tag schema before any work is
            // done.
            AssertTagTimeline(timeline);

            if (existingActivities == null) throw new ArgumentNullException(nameof(existingActivities));
            if (activitiesToSave == null) throw new ArgumentNullException(nameof(activitiesToSave));

            // Repeated here because callers of this overload supply their own report, which may be
            // older than the timeline they pass.
            if (!Equals(activityReport?.SubscriptionPosition, timeline.GetLastChangeId()))
            {
                // there is a delay between adding changes and report generation. This means that we did not wait for report generation long enough.
                throw new InvalidOperationException($"Report for timeline '{timeline.TimelineKey}' is not up-to-date. Timeline last change is '{timeline.GetLastChangeId()}', report subscription position is '{activityReport?.SubscriptionPosition}'.");
            }

            // Existing activities are turned back into save requests. The group list key serves as
            // the tag combination. This lets the helper compare old and new requests of the same
            // shape and work out which activities to add and which to delete. Each existing
            // activity must have a group list id that is present in GroupLists.
            var activityUpdates = TagServiceHelper.GetActivityUpdates(
                existingActivities.Activities.Values
                          .Select(a => new TagActivityToSave(a.ActivityId, existingActivities.GroupLists[a.GroupListId.Value].Key, a.Notes, ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime)))
                          .ToArray(),
                activitiesToSave,
                newActivityTagMode
            );

            // When the requested state already matches what is stored, nothing is written and the
            // caller gets back the activities it passed in.
            if (!activityUpdates.ActivitiesToSave.Any() && !activityUpdates.ActivitiesToDelete.Any() )
            {
                // nothing to do.
                return new SaveTagActivityResult(timeline, new Change[0], existingActivities);
            }

            // 1. read changes from timeline. Deleted activities must be deleted by using existing change entities.
            var activityChangeIds = activityUpdates.ActivitiesToDelete.Concat(activityUpdates.ActivitiesToSave.Where(a => a.ActivityId.HasValue).Select(a => a.ActivityId.Value)).Select(id => existingActivities.Activities[id].CurrentChangeId).ToArray();

            var existingChanges = (await _timelineService.GetChangesAsync(timeline.TimelineKey, activityChangeIds, cancellationToken).ConfigureAwait(false)).Changes;

            Dictionary<string, ReportGroup> groupByKey;

            // The group cache covers every single tag used by the activities being saved; existing
            // groups are reused so the same tag does not get a second group.
            if (activityUpdates.ActivitiesToSave.Any() || activityUpdates.ActivitiesToDelete.Any())
            {
                groupByKey = await CreateGroupCacheAsync(timeline, existingActivities, activityUpdates.ActivitiesToSave, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                groupByKey = new Dictionary<string, ReportGroup>();
            }

            Dictionary<string, ReportGroupList> groupListByKey;

            // The group list cache is keyed by whole tag combination, in the same way, so that
            // known combinations are reused.
            if (activityUpdates.ActivitiesToSave.Any() || activityUpdates.ActivitiesToDelete.Any())
            {
                groupListByKey = await CreateGroupListCacheAsync(timeline, existingActivities, activityUpdates.ActivitiesToSave, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                groupListByKey = new Dictionary<string, ReportGroupList>();
            }

            // Change ids are numbered on from the timeline's last change id. Colour maps are only
            // passed on here; they do not affect which activities change.
            var changes = TagServiceHelper.CreateChanges(activityUpdates, existingChanges, timeline.EntityId, timeline.GetLastChangeId(), groupByKey, groupListByKey, colorByGroupKey, colorByGroupListKey);

            // The saved activity entities are rebuilt from the new values of the generated
            // changes. This lets the returned result show them without reading the report again.
            // Delete changes are left out, so deleted activities drop out of the result.
            var newOrUpdatedActivities = changes
                .Where(c => c.EntityType == EntityTypes.Activity && c.ChangeType != ChangeType.Delete)
                .Select(c => ActivityReportEntityTranslator.CreateActivity(c.ChangeId, c.EntityId, c.NewValues))
                .ToArray();

            // This is the optimistic-concurrency guard. If the report was regenerated since it was
            // read, the diff may be based on stale data, so the save throws and nothing is
            // written; the caller should repeat the whole operation.
            await AssertReportNotUpdatedAsync(timeline.PublishKey, activityReport, cancellationToken).ConfigureAwait(false);

            var systemInfo        = SystemInfo.Current;
            var deviceInfo        = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            var systemEnvironment = SystemEnvironment.CreateCurrent(systemInfo, deviceInfo);

            // The timeline returned here is the one the result carries. Callers must use it rather
            // than the one they passed in, since its last change id has moved.
            var newTimeline = await _timelineService.AddChangesAsync(timeline, changes, null, systemEnvironment, false, cancellationToken).ConfigureAwait(false);

            var result = new ActivityReaderResult();

            // Any activity id touched by an activity change, whether added, updated or deleted, is
            // dropped from the existing set before the rebuilt activities are merged in.
            var updatedOrDeletedActivityIds = changes.Where(c => c.EntityType == EntityTypes.Activity).Select(c => c.EntityId).ToHashSet();
            var groupById = groupByKey.Values.ToDictionary(g => g.GroupId);
            var groupListById = groupListByKey.Values.ToDictionary(gl => gl.GroupListId);

            // The result keeps the untouched existing activities plus the new and updated ones. A
            // deleted activity is in the touched set but not among the rebuilt ones, so it
            // disappears.
            existingActivities.Activities.Values.Where(a => !updatedOrDeletedActivityIds.Contains(a.ActivityId)).Concat(newOrUpdatedActivities).Each(a => result.Activities.Add(a.ActivityId, a));
            // Only group lists referenced by the result's activities are included. These lookups
            // expect every referenced group list id to be present in the cache built above.
            result.Activities.Values.Select(a => a.GroupListId.Value).Distinct().Select(id => groupListById[id]).Each(gl => result.GroupLists.Add(gl.GroupListId, gl));
            // Groups are collected through the included group lists, so a group appears only if
            // some remaining activity's tag combination uses it.
            result.GroupLists.Values.SelectMany(gl => gl.GroupIds).Distinct().Select(id => groupById[id]).Each(g => result.Groups.Add(g.GroupId, g));

            return new SaveTagActivityResult(
                newTimeline,
                changes.ToArray(),
                result
            );
        }


        /// <summary>
        /// Deletes a single activity by id. The caller's report must be current, and the report is
        /// checked again before writing.
        /// </summary>
        public async Task<DeleteTagActivityResult> DeleteTagActivityAsync(Timeline timeline, Report activityReport, int activityId, CancellationToken cancellationToken)
        {
            AssertTagTimeline(timeline);

            if (!Equals(activityReport?.SubscriptionPosition, timeline.GetLastChangeId()))
            {
                // there is a delay between adding changes and report generation. This means that we did not wait for report generation long enough.
                throw new InvalidOperationException($"Report for timeline '{timeline.TimelineKey}' is not up-to-date. Timeline last change is '{timeline.GetLastChangeId()}', report subscription position is '{activityReport?.SubscriptionPosition}'.");
            }

            // A null change means either that the report has no such activity or that its latest
            // change is already a delete.
            var existingActivityChange = await GetExistingActivityChangeAsync(timeline, activityId, cancellationToken).ConfigureAwait(false);

            // Checked before the nothing-to-do return, so a changed report throws even when there
            // would be nothing to delete.
            await AssertReportNotUpdatedAsync(timeline.PublishKey, activityReport, cancellationToken).ConfigureAwait(false);

            if (existingActivityChange == null)
            {
                // nothing to do.
                return new DeleteTagActivityResult(timeline, new Change[0]);
            }

            var changes = new Change[]
            {
                existingActivityChange.CreateDelete(timeline.GetLastChangeId().Next())
            };

            var systemInfo        = SystemInfo.Current;
            var deviceInfo        = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            var systemEnvironment = SystemEnvironment.CreateCurrent(systemInfo, deviceInfo);

            return new DeleteTagActivityResult(
                await _timelineService.AddChangesAsync(timeline, changes, null, systemEnvironment, false, cancellationToken).ConfigureAwait(false),
                changes
            );
        }

        /// <summary>
        /// Renaming or merging tags is generated by the change generator. The entity service
        /// supplies the next change id sequence and applies the generated changes.
        /// </summary>
        public async Task<TimelineEntityUpdateResult> RenameTagsAsync(Timeline timeline, int[] tagIds, string newName, bool merge, CancellationToken cancellationToken)
        {
            return await UpdateGroupListsAsync(
                 timeline,
                 (getNextChangeId, ct) => _tagServiceChangeGenerator.RenameTagsAsync(timeline, tagIds, newName, merge, getNextChangeId, ct),
                 cancellationToken
             ).ConfigureAwait(false);
        }

        /// <summary>
        /// This variant also receives a supplier of new entity ids, because renaming tag lists can
        /// call for new entities, for example new group lists.
        /// </summary>
        public async Task<TimelineEntityUpdateResult> RenameTagListsAsync(Timeline timeline, Tuple<int, string>[] tagListTagCombinations, bool transferColorIfNewGroupList, bool merge, CancellationToken cancellationToken)
        {
            return await UpdateGroupListsAsync(
                 timeline,
                 (getNextChangeId, getNextEntityId, ct) => _tagServiceChangeGenerator.RenameTagListsAsync(timeline, tagListTagCombinations, transferColorIfNewGroupList, merge, getNextChangeId, getNextEntityId, ct),
                 cancellationToken
             ).ConfigureAwait(false);
        }

        /// <summary>
        /// Group list and group colours are changed by id. The group entry also carries a flag,
        /// passed through unchanged to the generator.
        /// </summary>
        public async Task<TimelineEntityUpdateResult> ChangeTagListsColorAsync(Timeline timeline, IReadOnlyDictionary<int, string> newGroupListColors, IReadOnlyDictionary<int, Tuple<string, bool>> newGroupColors, CancellationToken cancellationToken)
        {
            return await UpdateGroupListsAsync(
                 timeline,
                 (getNextChangeId, ct) => _tagServiceChangeGenerator.ChangeTagListsColorAsync(timeline, newGroupListColors, newGroupColors, getNextChangeId, ct),
                 cancellationToken
             ).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the rename and colour operations, cleanup and deletion call the entity service
        /// directly and return no update result.
        /// </summary>
        public async Task CleanTagListsAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            await _timelineEntityService.UpdateAsync(
                timeline,
                (getNextChangeId, ct) => _tagServiceChangeGenerator.CleanTagListsAsync(timeline, getNextChangeId, ct),
                cancellationToken
            ).ConfigureAwait(false);
        }

        public async Task DeleteTagListsAsync(Timeline timeline, int[] tagListIds, CancellationToken cancellationToken)
        {
            // delete tag lists
            await _timelineEntityService.UpdateAsync(
                timeline,
                (getNextChangeId, ct) => _tagServiceChangeGenerator.DeleteTagListsAsync(timeline, tagListIds, getNextChangeId, ct),
                cancellationToken
            ).ConfigureAwait(false);
        }

        public async Task DeleteTagsAsync(Timeline timeline, int[] tagIds, CancellationToken cancellationToken)
        {
            await _timelineEntityService.UpdateAsync(
                timeline,
                (getNextChangeId, ct) => _tagServiceChangeGenerator.DeleteTagsAsync(timeline, tagIds, getNextChangeId, ct),
                cancellationToken
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the entity service update inside the helper that produces a
        /// TimelineEntityUpdateResult; this overload is for generators that need only change ids.
        /// </summary>
        private async Task<TimelineEntityUpdateResult> UpdateGroupListsAsync(Timeline timeline, Func<Func<RandomSequence>, CancellationToken, Task<Change[]>> getChangesToAddAsync, CancellationToken cancellationToken)
        {
            return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
            {
                await _timelineEntityService.UpdateAsync(
                    timeline,
                    getChangesToAddAsync,
                    cancellationToken
                ).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same wrapping as above, for generators that also need the entity id supplier.
        /// </summary>
        private async Task<TimelineEntityUpdateResult> UpdateGroupListsAsync(Timeline timeline, Func<Func<RandomSequence>, Func<int>, CancellationToken, Task<Change[]>> getChangesToAddAsync, CancellationToken cancellationToken)
        {
            return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
            {
                await _timelineEntityService.UpdateAsync(
                    timeline,
                    getChangesToAddAsync,
                    cancellationToken
                ).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        private async Task AssertReportNotUpdatedAsync(string timelinePublishKey, Report report, CancellationToken cancellationToken)
        {
            // Re-reads the current report for the published timeline so its timestamp can be
            // compared with the one the caller worked from.
            var latestReportVersion = await _activityReportDatabase.GetReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);

            // The comparison is by timestamp only. If both reports are null they compare equal and
            // no exception is thrown.
            if (!Equals(report?.Timestamp, latestReportVersion?.Timestamp))
            {
                throw new InvalidOperationException($"Report has changed during processing. Old timestamp is '{report?.Timestamp}', new timestamp is '{latestReportVersion?.Timestamp}'.");
            }
        }

        private async Task<Change> GetExistingActivityChangeAsync(Timeline timeline, int activityId, CancellationToken cancellationToken)
        {
            var activity = await _activityReportDatabase.GetActivityAsync(timeline.PublishKey, activityId, cancellationToken).ConfigureAwait(false);

            // The activity's current change is fetched by its CurrentChangeId, and the first
            // returned change is taken.
            var change = activity == null ? null : (await _timelineService.GetChangesAsync(timeline.TimelineKey, new[] { activity.CurrentChangeId }, cancellationToken).ConfigureAwait(false)).Changes.First();

            // deleted activity change can not be deleted.
            if (change != null && change.ChangeType == ChangeType.Delete) change = null;

            return change;
        }

        private static void AssertTagTimeline(Timeline timeline)
        {
            if (timeline == null) throw new ArgumentNullException(nameof(timeline));

            // Only the schema type names are compared, so any timeline whose schema type has the
            // tag schema's name is accepted.
            if (timeline.Schema.Type.Name != ChangeLogSchemas.Tag.Type.Name)
            {
                throw new ArgumentException($"Invalid timeline type: '{timeline.Schema.Type.Name}'.", nameof(timeline));
            }
        }

        private async Task<Dictionary<string, ReportGroup>> CreateGroupCacheAsync(Timeline timeline, ActivityReaderResult existingActivities, TagActivityToSave[] activitiesToSave, CancellationToken cancellationToken)
        {
            // The cache starts from the groups that came with the existing activities and ignores
            // case. Tags differing only in letter case therefore map to the same group.
            var groupByKey = existingActivities.Groups.Values.ToDictionary(g => g.Key, StringComparer.OrdinalIgnoreCase);

            // Keys are the single tags taken from every requested tag combination. Only those not
            // already cached are requested from the report database.
            var missingKeys = TagUtil.GetAllSingleTagsInSingleCasing(activitiesToSave.Select(a => a.TagCombination)).Where(k => !groupByKey.ContainsKey(k)).ToArray();

            if (missingKeys.Any())
            {
                var missingGroups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, missingKeys, cancellationToken).ConfigureAwait(false);

                // Groups returned from the database are added under their own keys. Tags the
                // database does not know stay absent from the cache.
                missingGroups.Each(g => { groupByKey.Add(g.Key, g); });
            }

            return groupByKey;
        }

        private async Task<Dictionary<string, ReportGroupList>> CreateGroupListCacheAsync(Timeline timeline, ActivityReaderResult existingActivities, TagActivityToSave[] activitiesToSave, CancellationToken cancellationToken)
        {
            // Seeded with the group lists of existing activities and keyed by full tag
            // combination, ignoring case.
            var groupListByKey = existingActivities.GroupLists.Values.ToDictionary(g => g.Key, StringComparer.OrdinalIgnoreCase);

            // Distinct ignores case, so requests using "Work, Email" and "work, email" cause one
            // lookup, not two.
            var missingKeys = activitiesToSave.Select(a => a.TagCombination).Where(k => !groupListByKey.ContainsKey(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            if (missingKeys.Any())
            {
                var missingGroupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, missingKeys, cancellationToken).ConfigureAwait(false);

                // Group lists found in the database are added. Combinations that are still unknown
                // stay absent, leaving them to the change creation step.
                missingGroupLists.Each(gl => { groupListByKey.Add(gl.Key, gl); });
            }

            return groupListByKey;
        }
    }
}
