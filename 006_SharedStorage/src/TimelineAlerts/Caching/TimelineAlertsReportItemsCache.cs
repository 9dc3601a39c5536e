using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineAlerts.Caching
{
    /// <summary>
    /// The groups and group lists that alert rules name, per timeline key. Keys not yet cached are
    /// read from the timeline's report; keys the report does not hold are remembered as defaults.
    /// </summary>
    public class TimelineAlertsReportItemsCache
    {
        private readonly IActivityReportDatabase _activityReportDatabase;
        /// <summary>
        /// One item per timeline key, created on first use and never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, TimelineAlertsReportItem> _items = new ConcurrentDictionary<string, TimelineAlertsReportItem>();

        public TimelineAlertsReportItemsCache(IActivityReportDatabase activityReportDatabase)
        {
            _activityReportDatabase = activityReportDatabase;
        }

        public void Update(string timelineKey, ReportGroup[] groups, ReportGroupList[] groupLists)
        {
            var item = GetItem(timelineKey);
            // Every access to an item is made under a lock on that item.
            lock (item)
            {
                groups.Each(item.CacheIfUpdated);
                groupLists.Each(item.CacheIfUpdated);
            }
        }

        public async Task<Dictionary<string, ReportGroup>> GetAndCacheGroupsAsync(string timelineKey, Timeline timeline, string[] groupKeys, CancellationToken cancellationToken)
        {
            var item = GetItem(timelineKey);
            string[] missingKeys;
            lock (item)
                missingKeys = groupKeys.Where(k => item.GetGroupOrDefault(k) == null && !item.IsCachedDefaultGroupValue(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // The database is read outside the lock, so concurrent callers may fetch the same
            // keys.
            if (missingKeys.Length > 0)
            {
                var groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, missingKeys, cancellationToken).ConfigureAwait(false);
                lock (item)
                {
                    groups.Each(item.CacheIfUpdated);
                    // Keys still absent after the read are remembered as defaults, so later calls
                    // skip the database for them.
                    missingKeys.Where(k => item.GetGroupOrDefault(k) == null).Each(item.CacheDefaultGroupValue);
                }
            }

            // Keys that only have a default are left out of the result, which is keyed ignoring
            // case.
            lock (item)
                return groupKeys.Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(k => (key: k, group: item.GetGroupOrDefault(k)))
                    .Where(g => g.group != null)
                    .ToDictionary(g => g.key, g => g.group, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each group list comes with its groups, in the order of its group ids.
        /// </summary>
        public async Task<Dictionary<string, (ReportGroupList groupList, ReportGroup[] groups)>> GetAndCacheGroupListsAsync(string timelineKey, Timeline timeline, string[] groupListKeys,
            CancellationToken cancellationToken)
        {
            var item = GetItem(timelineKey);
            string[] missingKeys;
            lock (item)
                missingKeys = groupListKeys.Where(k => item.GetGroupListOrDefault(k) == null && !item.IsCachedDefaultGroupListValue(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            if (missingKeys.Length > 0)
            {
                var groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, missingKeys, cancellationToken).ConfigureAwait(false);
                lock (item)
                {
                    groupLists.Each(item.CacheIfUpdated);
                    missingKeys.Where(k => item.GetGroupListOrDefault(k) == null).Each(item.CacheDefaultGroupListValue);
                }
            }

            ReportGroupList[] foundGroupLists;
            int[] missingGroupIds;
            lock (item)
            {
                // Distinct drops the same list reached through keys that differ only in case.
                foundGroupLists = groupListKeys.Select(item.GetGroupListOrDefault).Where(gl => gl != null).Distinct().ToArray();
                // Only groups not yet cached are fetched. Ids that stay missing get no default and
                // are read again next time.
                missingGroupIds = foundGroupLists.SelectMany(gl => gl.GroupIds).Where(id => item.GetGroupOrDefault(id) == null).Distinct().ToArray();
            }

            if (missingGroupIds.Length > 0)
            {
                var groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, missingGroupIds, cancellationToken).ConfigureAwait(false);
                lock (item)
                    groups.Each(item.CacheIfUpdated);
            }

            // Groups still missing are left out, so a list's array can be shorter than its
            // GroupIds.
            lock (item)
                return groupListKeys.Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(k => (key: k, groupList: item.GetGroupListOrDefault(k)))
                    .Where(gl => gl.groupList != null)
                    .ToDictionary(gl => gl.key,
                        gl => (gl.groupList, gl.groupList.GroupIds.Select(item.GetGroupOrDefault).Where(g => g != null).ToArray()),
                        StringComparer.OrdinalIgnoreCase);
        }

        private TimelineAlertsReportItem GetItem(string timelineKey)
        {
            // Under a race the factory may run twice, but only one item is kept and used.
            return _items.GetOrAdd(timelineKey, k => new TimelineAlertsReportItem());
        }
    }
}
