using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Reporting.Generator;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Keeps the activity report of every application, document, computer usage and tag timeline:
    /// its folders, groups, group lists and activities, and the seconds per hour of each group
    /// (tag combinations for tag timelines).
    /// </summary>
    public class ActivityReportGenerator : IReportGenerator
    {
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ITimelineService _timelineService;
        private readonly IObserver<ReportSaved> _reportSavedObserver;

        public ActivityReportGenerator(IActivityReportDatabase activityReportDatabase, ITimelineService timelineService, IObserver<ReportSaved> reportSavedObserver)
        {
            _activityReportDatabase = activityReportDatabase;
            _timelineService = timelineService;
            _reportSavedObserver = reportSavedObserver;
        }

        public Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
        {
            return _activityReportDatabase.GetReportsAsync(cancellationToken);
        }

        public Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            return _activityReportDatabase.GetReportAsync(timelinePublishKey, cancellationToken);
        }

        public async Task<Report> UpdateReportAsync(Report report, Timeline timeline, Change[] changes, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActivityReportGenerator.UpdateReport"))
            {
                var entityReportDatabase = _activityReportDatabase.EntityReportDatabase;
                var reportChanges = ReportGeneratorHelper.CreateReportChanges(changes);
                var entityCache = await ReportGeneratorHelper.CreateEntityCacheAsync(_timelineService, entityReportDatabase, timeline, reportChanges, null, cancellationToken).ConfigureAwait(false);
                var groupListUpdates = await ReportGeneratorHelper.CreateGroupListCalculatedFieldsUpdatesAsync(entityReportDatabase, timeline, reportChanges, entityCache, cancellationToken).ConfigureAwait(false);
                // A report without a timestamp has never been saved. There is no stored timeline
                // to compare with, and observers get null as the old report.
                var reportTimeline = report.Timestamp == null ? null : await entityReportDatabase.GetTimelineAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
                // An empty batch leaves the subscription position where the report already had it.
                var update = ReportGeneratorHelper.CreateUpdate(report, reportTimeline, timeline, reportChanges, entityCache, groupListUpdates,
                    changes.LastOrDefault()?.ChangeId ?? report.SubscriptionPosition, null);

                var updatedReport = await _activityReportDatabase.UpdateReportAsync(update, CreateActivityUpdate(reportChanges, entityCache), cancellationToken).ConfigureAwait(false);
                _reportSavedObserver.OnNext(new ReportSaved(report.Timestamp == null ? null : report, updatedReport));
                return updatedReport;
            }
        }

        public async Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            // The report is read before the delete so observers can be told which report went.
            // Nothing is announced when there was none.
            var report = await GetReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);
            await _activityReportDatabase.DeleteReportAsync(timelinePublishKey, timestamp, cancellationToken).ConfigureAwait(false);
            if (report != null)
                _reportSavedObserver.OnNext(new ReportSaved(report, null));
        }

        public bool IsTimelineValid(Timeline timeline)
        {
            // A schema that maps to no report group type gets no activity report.
            return ReportGroupTypeMap.GetGroupType(timeline.Schema.Type.Name, null, null) != ReportGroupType.Unknown;
        }

        /// <summary>
        /// True when the timeline's name, owner, environment or schema versions differ from what
        /// the report holds.
        /// </summary>
        public async Task<bool> DoesTimelineRequireUpdateAsync(Report report, Timeline timeline, CancellationToken cancellationToken)
        {
            // An unsaved or missing report has nothing stored that could be out of date.
            if (report?.Timestamp == null)
                return false;

            var reportTimeline = await _activityReportDatabase.EntityReportDatabase.GetTimelineAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
            return reportTimeline != null && ReportGeneratorHelper.DoesReportTimelineRequireUpdate(reportTimeline, timeline);
        }

        public Task BeforeUpdateReportsAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task BeforeDeleteAllReportsAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task CollectGarbageAsync(CancellationToken cancellationToken)
        {
            return _activityReportDatabase.CollectGarbageAsync(cancellationToken);
        }

        /// <summary>
        /// An activity's old state takes its seconds away from its group's hours and its new state
        /// adds them; both are counted under the group as it is after the batch, since the
        /// database moves the stored times of a renamed group first.
        /// </summary>
        private static ActivityReportUpdate CreateActivityUpdate(ReportChanges reportChanges, EntityCache entityCache)
        {
            // When a batch has no activity changes of a kind, this gives an empty array rather
            // than null.
            ReportChange[] GetChanges(Dictionary<string, Dictionary<int, ReportChange>> changesByEntityType) =>
                changesByEntityType.GetValueOrDefault(EntityTypes.Activity)?.Values.ToArray() ?? new ReportChange[0];

            var creates = GetChanges(reportChanges.CreateByEntityTypeAndId);
            var updates = GetChanges(reportChanges.UpdateByEntityTypeAndId);
            var deletes = GetChanges(reportChanges.DeleteByEntityTypeAndId);

            var groupTimeDeltas = new List<ActivityReportTimeDelta>();
            var groupListTimeDeltas = new List<ActivityReportTimeDelta>();
            var hourInserts = new List<ActivityTimeTableDeltas.Row>();
            var hourDeletions = new List<ActivityTimeTableDeltas.Row>();

            void AddTimes(int activityId, EntityValues state, int sign)
            {
                // A state without a valid interval adds no seconds and no hour rows.
                var interval = ActivityTimeInterval.GetOrNull(state);
                if (interval == null)
                    return;

                var groupId = state.GetValueOrDefault<int?>("groupId");
                var groupListId = state.GetValueOrDefault<int?>("groupListId");
                var start = interval.Start.DateTime;
                var end = interval.End.DateTime;
                // Walks each hour the interval touches. For example, 10:40 to 12:15 gives the
                // 10:00, 11:00 and 12:00 hours. When end is not after start, only the start hour
                // is visited.
                foreach (var hour in start.StartHour().Through(end > start ? end.EndHour() : start.StartHour()))
                {
                    // This is the overlap of the interval with the hour, times sign, with
                    // fractions truncated by the int cast. For 10:40 to 12:15 the hours get 1200,
                    // 3600 and 900 seconds.
                    var seconds = sign * (int)((end < hour.EndDateTime ? end : hour.EndDateTime) - (start > hour.StartDateTime ? start : hour.StartDateTime)).TotalSeconds;
                    // Hours with zero seconds add no group time, but the activity still gets its
                    // hour row below.
                    if (groupId != null && seconds != 0)
                        groupTimeDeltas.Add(new ActivityReportTimeDelta(new ActivityReportCommonKey(entityCache.GroupCache[groupId.Value]), hour.StartDateTime, seconds));
                    if (groupListId != null && seconds != 0)
                        groupListTimeDeltas.Add(new ActivityReportTimeDelta(new ActivityReportCommonKey(entityCache.GroupListCache[groupListId.Value]), hour.StartDateTime, seconds));
                    (sign < 0 ? hourDeletions : hourInserts).Add(new ActivityTimeTableDeltas.Row(hour.StartDateTime, activityId));
                }
            }

            // Old states are taken back first. An update subtracts its previous times and then
            // adds its new ones, while a delete only subtracts.
            updates.Concat(deletes).Each(c => AddTimes(c.EntityId, c.OldState, -1));
            // Creates have no old state, so they only add.
            creates.Concat(updates).Each(c => AddTimes(c.EntityId, c.NewState, 1));

            return new ActivityReportUpdate
            {
                CreateActivities = creates.Select(c => ActivityReportEntityTranslator.CreateActivity(c.LastChangeId, c.EntityId, c.NewState)).ToArray(),
                UpdateActivities = updates.Select(c => ActivityReportEntityTranslator.CreateActivity(c.LastChangeId, c.EntityId, c.NewState)).ToArray(),
                DeleteActivityIds = deletes.Select(c => c.EntityId).ToArray(),
                GroupTimeDeltas = groupTimeDeltas.ToArray(),
                GroupListTimeDeltas = groupListTimeDeltas.ToArray(),
                ActivityTimeTableDeltas = new ActivityTimeTableDeltas(hourInserts.ToArray(), hourDeletions.ToArray())
            };
        }
    }
}
