/*
 * Writes batches of entity changes to a timeline only while the activity report matches that
 * timeline, and looks up the current stored change of folders, groups, group lists and activities.
 * UpdateAsync first waits for the report to reach the timeline's last change. It then gives the
 * caller generators for new change ids and entity ids, and if changes come back, it checks that
 * the stored report has not moved before appending them with the current system environment.
 * Lookups go from entity ids or keys to current change ids through the report database, then to
 * the changes themselves through the timeline service.
 */
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.TimelineEntities
{
    public class TimelineEntityService
    {
        private readonly ReportService _reportService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ITimelineService _timelineService;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TimelineEntityService(ReportService reportService, IActivityReportDatabase activityReportDatabase, ITimelineService timelineService, IDeviceInfoReader deviceInfoReader)
        {
            this._reportService = reportService;
            this._activityReportDatabase = activityReportDatabase;
            this._timelineService = timelineService;
            this._deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// Adapter for callers that only need change ids: the entity id generator is still created
        /// but is not passed on.
        /// </summary>
        public Task<Tuple<Timeline, Change[]>> UpdateAsync(Timeline timeline, Func<Func<RandomSequence>, CancellationToken, Task<Change[]>> getChangesToAddAsync, CancellationToken cancellationToken)
        {
            return this.UpdateAsync(
                timeline,
                (getNextChangeId, getNextEntityId, ct) => getChangesToAddAsync(getNextChangeId, ct),
                cancellationToken);
        }

        /// <summary>
        /// Throws InvalidOperationException when the report is not current at the start or has
        /// moved by the time of writing. The callback runs only after the first check passes.
        /// </summary>
        public async Task<Tuple<Timeline, Change[]>> UpdateAsync(Timeline timeline, Func<Func<RandomSequence>, Func<int>, CancellationToken, Task<Change[]>> getChangesToAddAsync, CancellationToken cancellationToken)
        {
            var activityReport = await this._reportService.WaitForReportAsync(
                    ReportNames.Get<ActivityReportGenerator>(),
                    timeline.PublishKey,
                    timeline.GetLastChangeId(),
                    TimeSpan.FromSeconds(5),
                    cancellationToken)
                .ConfigureAwait(false);

            // object.Equals treats two nulls as equal, so a missing report passes only when the
            // timeline has no last change id. Any other mismatch throws before the callback runs.
            if (!object.Equals(activityReport?.SubscriptionPosition, timeline.GetLastChangeId()))
            {
                throw new InvalidOperationException(
                    $"Report for timeline '{timeline.TimelineKey}' is not up-to-date. " +
                    $"Timeline last change is '{timeline.GetLastChangeId()}', report subscription position is '{activityReport?.SubscriptionPosition}'.");
            }

            // Each call advances the captured variable and returns the new value, so ids follow on
            // from the last one handed out. With last change X, the calls give X.Next(), then
            // X.Next().Next().
            var changeId = timeline.GetLastChangeId();
            Func<RandomSequence> getNextChangeId = () => changeId = changeId.Next();

            // Entity ids work the same way: with timeline.EntityId at 10, the callback gets 11,
            // then 12. The timeline's own EntityId is not changed here.
            var entityId = timeline.EntityId;
            Func<int> getNextEntityId = () => ++entityId;

            var changesToAdd = await getChangesToAddAsync(getNextChangeId, getNextEntityId, cancellationToken).ConfigureAwait(false);
            // An empty result skips both the second report check and the write, and the original
            // timeline comes back with the empty array.
            if (changesToAdd.Any())
            {
                // Re-reads the stored report, so that a report which moved while the callback was
                // building its changes stops the write with an exception. Without this, changes
                // computed against the earlier report would be added.
                await this.AssertReportNotUpdatedAsync(timeline.PublishKey, activityReport, cancellationToken).ConfigureAwait(false);
                timeline = await this.AddChangesAsync(timeline, changesToAdd, cancellationToken).ConfigureAwait(false);
            }

            // When changes were written, the timeline returned is the one that AddChangesAsync
            // gave back.
            return Tuple.Create(timeline, changesToAdd);
        }

        /// <summary>
        /// Uses the same 5-second timeout as UpdateAsync.
        /// </summary>
        public Task<Report> WaitForActivityReportAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            return this.WaitForActivityReportAsync(timeline, TimeSpan.FromSeconds(5), cancellationToken);
        }

        public async Task<Report> WaitForActivityReportAsync(Timeline timeline, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Passes the numeric Sequence of the last change id, or 0 when the timeline has none,
            // rather than the RandomSequence that UpdateAsync passes.
            var activityReport = await this._reportService.WaitForReportAsync(
                    ReportNames.Get<ActivityReportGenerator>(),
                    timeline.PublishKey,
                    timeline.GetLastChangeId()?.Sequence ?? 0,
                    timeout,
                    cancellationToken)
                .ConfigureAwait(false);

            // Only a null report counts as failure here; unlike in UpdateAsync, the report's
            // subscription position is not compared with the timeline.
            if (activityReport == null)
            {
                throw new InvalidOperationException(
                    $"Report for timeline '{timeline.TimelineKey}' is not up-to-date. " +
                    $"Timeline last change is '{timeline.GetLastChangeId()}'.");
            }

            return activityReport;
        }

        /// <summary>
        /// Passes when the position stored now equals the one on report, with two nulls counting as
        /// equal. Otherwise it throws and names both timestamps.
        /// </summary>
        public async Task AssertReportNotUpdatedAsync(string timelinePublishKey, Report report, CancellationToken cancellationToken)
        {
            var currentActivityReport = await this._activityReportDatabase.GetReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);
            if (!object.Equals(report?.SubscriptionPosition, currentActivityReport?.SubscriptionPosition))
            {
                throw new InvalidOperationException(
                    "Report has changed during processing. " +
                    $"Old timestamp is '{report?.Timestamp}', new timestamp is '{currentActivityReport?.Timestamp}'.");
            }
        }

        /// <summary>
        /// Returns the id of another entity of the same type whose key equals the key this change
        /// sets. Returns null when there is no such entity or when the change needs no check.
        /// </summary>
        public async Task<int?> GetDuplicateKeyEntityIdAsync(Timeline timeline, Change change, CancellationToken cancellationToken)
        {
            // Deletes cannot create a key clash, so they return null without any lookup.
            if (change.ChangeType == ChangeType.Delete)
            {
                return null;
            }

            // Entity types whose schema has no key field are never checked.
            var keyFieldName = timeline.Schema.EntityTypes[change.EntityType].KeyFieldName;
            if (keyFieldName == null)
            {
                return null;
            }

            // An update is checked only when its OldValues holds the key field; other non-delete
            // change types are always checked.
            if (change.ChangeType == ChangeType.Update && !change.OldValues.ContainsKey(keyFieldName))
            {
                return null;
            }

            var newKey = change.NewValues.GetValue<string>(keyFieldName);

            // SingleOrDefault throws if more than one live change is found for the key. The key
            // lookup has no activity branch, so an activity change with a key field throws
            // ArgumentOutOfRangeException here.
            var entityChange = (await this.GetExistingChangesAsync(timeline, change.EntityType, new[] { newKey }, cancellationToken)).SingleOrDefault();
            var entityId = entityChange?.EntityId;
            // Example: a change to entity 7 that sets key "A" returns 3 when entity 3 already has
            // "A", but returns null when the match is entity 7 itself.
            if (entityId != null && entityId != change.EntityId)
            {
                return entityId;
            }

            return null;
        }

        /// <summary>
        /// Maps entity ids to their current change ids through the report database, then loads
        /// those changes. Empty input returns an empty array without any query.
        /// </summary>
        public async Task<Change[]> GetExistingChangesAsync(Timeline timeline, string entityType, int[] entityIds, CancellationToken cancellationToken)
        {
            if (!entityIds.Any())
            {
                return new Change[0];
            }

            RandomSequence[] changeIds;

            if (entityType == EntityTypes.Folder)
            {
                changeIds = (
                    from folder in await this._activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, entityIds, cancellationToken).ConfigureAwait(false)
                    select folder.CurrentChangeId)
                    .ToArray();
            }
            else if (entityType == EntityTypes.Group)
            {
                changeIds = (
                    from @group in await this._activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, entityIds, cancellationToken).ConfigureAwait(false)
                    select @group.CurrentChangeId)
                    .ToArray();
            }
            else if (entityType == EntityTypes.GroupList)
            {
                changeIds = (
                    from groupList in await this._activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, entityIds, cancellationToken).ConfigureAwait(false)
                    select groupList.CurrentChangeId)
                    .ToArray();
            }
            else if (entityType == EntityTypes.Activity)
            {
                changeIds = (
                    from activity in await this._activityReportDatabase.GetActivitiesAsync(timeline.PublishKey, entityIds, cancellationToken).ConfigureAwait(false)
                    select activity.CurrentChangeId).ToArray();
            }
            else
            {
                // Only folders, groups, group lists and activities are supported; any other type
                // throws.
                throw new ArgumentOutOfRangeException(nameof(entityType), entityType, "Unsupported entity type.");
            }

            return await this.GetExistingChangesAsync(timeline, changeIds, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Key-based lookup: folders match on Name, while groups and group lists pass the keys to
        /// the report database; activities are not supported.
        /// </summary>
        public async Task<Change[]> GetExistingChangesAsync(Timeline timeline, string entityType, string[] entityKeys, CancellationToken cancellationToken)
        {
            if (!entityKeys.Any())
            {
                return new Change[0];
            }


            RandomSequence[] changeIds;

            if (entityType == EntityTypes.Folder)
            {
                // Folders are read with a null filter and then matched against entityKeys by Name
                // in memory.
                changeIds = (
                    from folder in await this._activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, null, cancellationToken).ConfigureAwait(false)
                    where entityKeys.Contains(folder.Name)
                    select folder.CurrentChangeId)
                    .ToArray();
            }
            else if (entityType == EntityTypes.Group)
            {
                changeIds = (
                    from @group in await this._activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, entityKeys, cancellationToken).ConfigureAwait(false)
                    select @group.CurrentChangeId)
                    .ToArray();
            }
            else if (entityType == EntityTypes.GroupList)
            {
                changeIds = (
                    from groupList in await this._activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, entityKeys, cancellationToken).ConfigureAwait(false)
                    select groupList.CurrentChangeId)
                    .ToArray();
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(entityType), entityType, "Unsupported entity type.");
            }

            return await this.GetExistingChangesAsync(timeline, changeIds, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads the changes by id from the timeline service and drops Delete changes. An entity
        /// whose current change is a delete is therefore missing, and the result can be shorter
        /// than changeIds.
        /// </summary>
        public async Task<Change[]> GetExistingChangesAsync(Timeline timeline, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            if (!changeIds.Any())
            {
                return new Change[0];
            }

            var changeSet = await this._timelineService.GetChangesAsync(timeline.TimelineKey, changeIds, cancellationToken).ConfigureAwait(false);
            var existingChanges = changeSet
                .Changes
                .Where(c => c.ChangeType != ChangeType.Delete)
                .ToArray();

            return existingChanges;
        }

        /// <summary>
        /// Builds the SystemEnvironment from current system and device information on every call,
        /// then hands the write to the timeline service, whose returned timeline is the result.
        /// </summary>
        public async Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, CancellationToken cancellationToken)
        {
            var systemInfo = SystemInfo.Current;
            var deviceInfo = await this._deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            var systemEnvironment = SystemEnvironment.CreateCurrent(systemInfo, deviceInfo);
            return await this._timelineService.AddChangesAsync(timeline, changes, null, systemEnvironment, false, cancellationToken).ConfigureAwait(false);
        }
    }
}
