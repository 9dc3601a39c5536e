/*
 * Builds alert progress data for timeline alert rules: how much time falls under each rule's group
 * or group list within a range, and how each rule should be displayed. Rules come from
 * TimelineAlertsDatabase and are matched to timelines from ITimelineService, and per-timeline
 * states are read through TimestampedTimelineStateReader. TimelineAlertsReportItemsCache is fed
 * the groups and group lists seen in those states, and is also queried for display data. The
 * helper class holds the duration arithmetic and the display fallbacks to the rule's own default
 * name and color. Results are dictionaries keyed by alert id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Intervals;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting;
using Shared.Storage.TimelineAlerts.Caching;

namespace Shared.Storage.TimelineAlerts
{
    public class TimelineAlertsService
    {
        private readonly TimelineAlertsDatabase _timelineAlertsDatabase;
        private readonly ITimelineService _timelineService;
        private readonly TimestampedTimelineStateReader _timestampedTimelineStateReader;
        private readonly TimelineAlertsReportItemsCache _timelineAlertsReportItemsCache;

        public TimelineAlertsService(ITimelineService timelineService, TimelineAlertsDatabase timelineAlertsDatabase, TimestampedTimelineStateReader timestampedTimelineStateReader,
            TimelineAlertsReportItemsCache timelineAlertsReportItemsCache)
        {
            _timelineService = timelineService;
            _timelineAlertsDatabase = timelineAlertsDatabase;
            _timestampedTimelineStateReader = timestampedTimelineStateReader;
            _timelineAlertsReportItemsCache = timelineAlertsReportItemsCache;
        }

        /// <summary>
        /// Works from states that were already read. For each timeline whose key has rules, it
        /// computes the durations, refreshes the cache with that state's groups and group lists
        /// before asking for displays, and merges both results by alert id. A timeline with no
        /// rules, or with an empty rule array, adds nothing.
        /// </summary>
        public async Task<(Dictionary<int, TimelineAlertRuleDisplayDto> alertDisplays, Dictionary<int, TimeSpan> alertDurations)> GetProgressItemsAsync(Dictionary<Timeline, TimestampedTimelineState> timelineStates,
            Dictionary<string, TimelineAlertRuleDto[]> alertsByTimelineKey, CancellationToken cancellationToken)
        {
            var alertDurations = new Dictionary<int, TimeSpan>();
            var alertDisplays = new Dictionary<int, TimelineAlertRuleDisplayDto>();

            foreach (var timelineState in timelineStates)
            {
                var timelineRules = alertsByTimelineKey.GetValueOrDefault(timelineState.Key.TimelineKey);

                if (timelineRules == null || !timelineRules.Any())
                    continue;

                var timelineStateAlertDurations = timelineState.Value.GetAlertDurations(timelineRules);
                var timeline = timelineState.Key;

                _timelineAlertsReportItemsCache.Update(timeline.TimelineKey, timelineState.Value.Groups.Values.ToArray(), timelineState.Value.GroupLists.Values.ToArray());

                var displaysForTimeline = await GetRuleDisplayAsync(timeline, timelineRules, cancellationToken).ConfigureAwait(false);
                alertDurations.AddRange(timelineStateAlertDurations);
                alertDisplays.AddRange(displaysForTimeline);
            }

            return (alertDisplays, alertDurations);
        }

        /// <summary>
        /// Loads every rule and keeps only those matched to a timeline in the given environment. It
        /// reads each matched timeline's state for the range and then delegates to the overload
        /// above. The returned rules are only the matched ones.
        /// </summary>
        public async Task<(TimelineAlertRuleDto[] alertRules, Dictionary<int, TimelineAlertRuleDisplayDto> alertDisplays, Dictionary<int, TimeSpan> alertDurations)> GetProgressItemsAsync(string environmentId, Interval<DateTime> range, CancellationToken cancellationToken)
        {
            if (environmentId == null) throw new ArgumentNullException(nameof(environmentId));

            var alertRules = await _timelineAlertsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var alertsByTimelineAndKey = await GetAlertsByTimelineAsync(environmentId, alertRules, cancellationToken).ConfigureAwait(false);
            // Rules that matched no timeline are grouped under a null timeline, and so under a
            // null key. They are dropped here because there is no state to read for them.
            var alertsByExistingTimelineKey = alertsByTimelineAndKey.Where(a => a.Key.timelineKey != null).ToDictionary();
            var timelineStates = new Dictionary<Timeline, TimestampedTimelineState>();

            foreach (var timelineWithAlerts in alertsByExistingTimelineKey)
            {
                var timelineState = await _timestampedTimelineStateReader.GetTimelineStateAsync(timelineWithAlerts.Key.Item2, range, null, false, cancellationToken).ConfigureAwait(false);
                timelineStates.Add(timelineWithAlerts.Key.Item2, timelineState);
            }

            var displaysAndDurations = await GetProgressItemsAsync(
                timelineStates,
                alertsByExistingTimelineKey.ToDictionary(kv => kv.Key.timelineKey, kv => kv.Value),
                cancellationToken).ConfigureAwait(false);

            return (alertsByExistingTimelineKey.Values.SelectMany(a => a).ToArray(), displaysAndDurations.alertDisplays, displaysAndDurations.alertDurations);
        }

        /// <summary>
        /// A null environment id makes the lookup consider timelines from every environment.
        /// </summary>
        public Task<(TimelineAlertRuleDto[] alertRules, Dictionary<int, TimelineAlertRuleDisplayDto> alertDisplays)> GetAlertsAsync(
            CancellationToken cancellationToken)
        {
            return GetAlertsAsync((string)null, cancellationToken);
        }

        /// <summary>
        /// Unlike the progress overload, this returns all stored rules, including ones with no
        /// matching timeline. Those rules still get display entries from their defaults through the
        /// null-timeline branch of GetRuleDisplayAsync.
        /// </summary>
        public async Task<(TimelineAlertRuleDto[] alertRules, Dictionary<int, TimelineAlertRuleDisplayDto> alertDisplays)> GetAlertsAsync(
            string environmentId, CancellationToken cancellationToken)
        {
            var alertRules = await _timelineAlertsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var alertsByTimelineAndKey = await GetAlertsByTimelineAsync(environmentId, alertRules, cancellationToken).ConfigureAwait(false);

            var displayById = new Dictionary<int, TimelineAlertRuleDisplayDto>();
            foreach (var timelineWithAlerts in alertsByTimelineAndKey)
            {
                var alertDisplaysForTimeline = await GetRuleDisplayAsync(timelineWithAlerts.Key.timeline, timelineWithAlerts.Value, cancellationToken).ConfigureAwait(false);
                displayById.AddRange(alertDisplaysForTimeline);
            }

            return (alertRules, displayById);
        }

        /// <summary>
        /// Builds one display per rule, keyed by alert id. With no timeline, the rule's defaults
        /// are used, and a rule with neither a group key nor a group list key gets no entry.
        /// Otherwise, the schema's base type decides whether rules are resolved against groups or
        /// against group lists through the cache.
        /// </summary>
        private async Task<Dictionary<int, TimelineAlertRuleDisplayDto>> GetRuleDisplayAsync(Timeline timeline, TimelineAlertRuleDto[] timelineRules, CancellationToken cancellationToken)
        {
            var displaysByAlertId = new Dictionary<int, TimelineAlertRuleDisplayDto>();
            if (timeline == null)
            {
                foreach (var rule in timelineRules)
                {
                    if (rule.Key.GroupKey != null)
                    {
                        displaysByAlertId.Add(rule.Key.TimelineAlertId, rule.Key.CreateGroupDisplay(null));
                    }
                    else if (rule.Key.GroupListKey != null)
                    {
                        displaysByAlertId.Add(rule.Key.TimelineAlertId, rule.Key.CreateGroupListDisplay(null, null));
                    }
                }

                return displaysByAlertId;
            }

            switch (timeline.Schema.Type.BaseType.Name)
            {
                case "ManicTime/Generic/Group":
                {
                    var groupKeys = timelineRules.Where(r => r.Key.GroupKey != null).Select(r => r.Key.GroupKey).ToArray();
                    var reportGroupsByKey = await _timelineAlertsReportItemsCache.GetAndCacheGroupsAsync(timeline.TimelineKey, timeline, groupKeys, cancellationToken).ConfigureAwait(false);

                    foreach (var rule in timelineRules)
                    {
                        // A group key the cache did not return yields a null group, so
                        // CreateGroupDisplay falls back to the rule's defaults.
                        var value = reportGroupsByKey.GetValueOrDefault(rule.Key.GroupKey);
                        displaysByAlertId.Add(rule.Key.TimelineAlertId, rule.Key.CreateGroupDisplay(value));
                    }
                    break;
                }
                case "ManicTime/Generic/GroupList":
                {
                    var groupListKeys = timelineRules.Where(r => r.Key.GroupListKey != null).Select(r => r.Key.GroupListKey).ToArray();
                    var reportGroupsByKey = await _timelineAlertsReportItemsCache.GetAndCacheGroupListsAsync(timeline.TimelineKey, timeline, groupListKeys, cancellationToken).ConfigureAwait(false);

                    foreach (var rule in timelineRules)
                    {
                        // A missing key yields a default tuple with both parts null, so the rule's
                        // default name and color are used.
                        var value = reportGroupsByKey.GetValueOrDefault(rule.Key.GroupListKey);
                        displaysByAlertId.Add(rule.Key.TimelineAlertId, rule.Key.CreateGroupListDisplay(value.groupList, value.groups));
                    }
                    break;
                }
                default:
                    // Only the two generic group schemas are handled; any other base type aborts
                    // the whole display build.
                    throw new ArgumentOutOfRangeException(timeline.Schema.Type.BaseType.Name);
            }

            return displaysByAlertId;
        }

        /// <summary>
        /// Groups rules by timeline, using the environment's timelines, or all timelines when
        /// environmentId is null. An exact timeline key match wins; otherwise the first timeline
        /// whose schema type name equals the rule's TimelineType, ignoring case, is used. For
        /// example, a rule whose key no timeline has, but whose type matches a present schema,
        /// attaches to the first timeline of that schema. Rules with no match share a null
        /// timeline, whose key is (null, null).
        /// </summary>
        private async Task<Dictionary<(string timelineKey, Timeline timeline), TimelineAlertRuleDto[]>> GetAlertsByTimelineAsync(string environmentId, TimelineAlertRuleDto[] alertRules, CancellationToken cancellationToken)
        {
            var environmentTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var timelines = environmentTimelines.Where(t => environmentId == null || t.EnvironmentId == environmentId).ToArray();

            return alertRules
                .GroupBy(r => timelines.FirstOrDefault(t => t.TimelineKey == r.Key.TimelineKey) ?? timelines.FirstOrDefault(t => t.Schema.Type.Name.EqualsIgnoringCase(r.Key.TimelineType)))
                .ToDictionary(g => (timelineKey: g.Key?.TimelineKey, timeline: g.Key), g => g?.ToArray() ?? new TimelineAlertRuleDto[0]);
        }
    }

    public static class TimelineAlertsServiceHelper
    {
        /// <summary>
        /// Returns, per alert id, the total time of activities in the rule's group or group list,
        /// counting only the part of each activity inside the state's range. A group or group list
        /// that is absent from the state gives zero. A rule with neither key throws, and two rules
        /// sharing an alert id make Add throw.
        /// </summary>
        public static Dictionary<int, TimeSpan> GetAlertDurations(this TimestampedTimelineState timelineState, TimelineAlertRuleDto[] timelineRules)
        {
            var minTimeTicks = timelineState.Range.Start.Ticks;
            var maxTimeTicks = timelineState.Range.End.Ticks;

            TimeSpan CalculateDuration(IEnumerable<ActivityReportActivity> activities)
            {
                // For time calculation use parts of activities inside the current range
                return TimeSpan.FromTicks(activities.Sum(a =>
                {
                    // Clamps both ends into the range so that parts outside it count nothing. With
                    // a range of 10..20 ticks, an activity 5..15 gives start 10 and end 15, so 5
                    // ticks. An activity 25..30 gives start 20 and end 20, so 0.
                    var start = Math.Min(Math.Max(a.StartTime.Ticks, minTimeTicks), maxTimeTicks);
                    return Math.Max(Math.Min(a.EndTime.Ticks, maxTimeTicks), minTimeTicks) - start;
                }));
            }

            var timelineRuleDuration = new Dictionary<int, TimeSpan>();
            foreach (var alertRule in timelineRules)
            {
                if (alertRule.Key.GroupKey != null)
                {
                    var reportGroup = timelineState.GetGroupByKey(alertRule.Key.GroupKey);
                    timelineRuleDuration.Add(alertRule.Key.TimelineAlertId, reportGroup == null ? TimeSpan.Zero : CalculateDuration(timelineState.Activities.Values.Where(a => a.GroupId == reportGroup.GroupId)));
                }
                else if (alertRule.Key.GroupListKey != null)
                {
                    var reportGroupList = timelineState.GetGroupListByKey(alertRule.Key.GroupListKey);
                    timelineRuleDuration.Add(alertRule.Key.TimelineAlertId, reportGroupList == null ? TimeSpan.Zero: CalculateDuration(timelineState.Activities.Values.Where(a => a.GroupListId == reportGroupList.GroupListId)));
                }
                else
                {
                    throw new ArgumentOutOfRangeException(nameof(alertRule.Key));
                }
            }

            return timelineRuleDuration;
        }

        /// <summary>
        /// The group's name and color take precedence over the rule's defaults. The icon comes only
        /// from the group, so it is null without one.
        /// </summary>
        public static TimelineAlertRuleDisplayDto CreateGroupDisplay(this TimelineAlertKeyDto alertRuleKey, ReportGroup reportGroup)
        {
            return new TimelineAlertRuleDisplayDto(
                reportGroup?.Name ?? alertRuleKey.DefaultDisplayName,
                reportGroup?.Color ?? alertRuleKey.DefaultColor,
                reportGroup?.Icon16
            );
        }

        /// <summary>
        /// The name comes from the list, or else from the rule's default. The color is tried in
        /// order: the list's own color, then the first group not marked SkipColor, then the first
        /// group, then the rule's default. No icon is set.
        /// </summary>
        public static TimelineAlertRuleDisplayDto CreateGroupListDisplay(this TimelineAlertKeyDto alertRuleKey, ReportGroupList reportGroupList, ReportGroup[] reportGroups)
        {
            return new TimelineAlertRuleDisplayDto(
                reportGroupList?.Name ?? alertRuleKey.DefaultDisplayName,
                reportGroupList?.Color ??
                (reportGroups?.FirstOrDefault(g => !g.SkipColor) ?? reportGroups?.FirstOrDefault())?.Color ??
                alertRuleKey.DefaultColor,
                null
            );
        }
    }
}
