/*
 * Caches report groups and group lists by key, case-insensitively, and keeps a side index from
 * group id to key so a group can also be found by id. CacheIfUpdated stores an incoming item
 * unless the cached one has a change id that IsEqualOrGreaterThan the incoming one. Lookups by id
 * go through the id-to-key index first and then the group map, so both maps must be filled
 * together. Separate key sets record which group and group-list keys were marked as default
 * values. These sets are independent of the group maps.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting;

namespace Shared.Storage.TimelineAlerts.Caching
{
	public class TimelineAlertsReportItem
	{
		/// <summary>
		/// Group key to group; the key comparison ignores case, so "Work" and "work" share one
		/// entry.
		/// </summary>
		internal Dictionary<string, ReportGroup> _groups { get; }
		internal Dictionary<string, ReportGroupList> _groupLists { get; }
		/// <summary>
		/// Group id to group key, kept in step with _groups by CacheIfUpdated.
		/// </summary>
		internal Dictionary<int, string> _groupsById { get; }
		internal HashSet<string> _defaultGroupKeys { get; }
		internal HashSet<string> _defaultGroupListKeys { get; }

		public TimelineAlertsReportItem()
		{
			_groups = new Dictionary<string, ReportGroup>(StringComparer.OrdinalIgnoreCase);
			_groupLists = new Dictionary<string, ReportGroupList>(StringComparer.OrdinalIgnoreCase);
			_groupsById = new Dictionary<int, string>();
			_defaultGroupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			_defaultGroupListKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}
	}

	public static class TimelineAlertsReportItemExtensions
	{
		public static void CacheIfUpdated(this TimelineAlertsReportItem item, ReportGroup group)
		{
			var existingGroup = item._groups.GetValueOrDefault(group.Key);

			// A cached group with a null change id is always replaced. So is a group that is not
			// cached yet. Example: cached id 5 and incoming id 7 stores the incoming one; cached 7
			// and incoming 7 keeps the cached one.
			if (existingGroup?.CurrentChangeId != null && existingGroup.CurrentChangeId.IsEqualOrGreaterThan(group.CurrentChangeId))
			{
				return;
			}

			item._groups[group.Key] = group;
			// The id index is written only when the group itself is stored, so an id never points
			// at a key whose newer version was rejected.
			item._groupsById[group.GroupId] = group.Key;
		}

		public static void CacheIfUpdated(this TimelineAlertsReportItem item, ReportGroupList groupList)
		{
			var existingGroupList = item._groupLists.GetValueOrDefault(groupList.Key);

			if (existingGroupList?.CurrentChangeId != null && existingGroupList.CurrentChangeId.IsEqualOrGreaterThan(groupList.CurrentChangeId))
			{
				return;
			}

			item._groupLists[groupList.Key] = groupList;
		}

		public static void CacheDefaultGroupValue(this TimelineAlertsReportItem item, string groupKey)
		{
			// A key already in the set leaves it unchanged, so repeated calls are harmless.
			if (item._defaultGroupKeys.Contains(groupKey))
			{
				return;
			}

			item._defaultGroupKeys.Add(groupKey);
		}

		public static void CacheDefaultGroupListValue(this TimelineAlertsReportItem item, string groupListKey)
		{
			if (item._defaultGroupListKeys.Contains(groupListKey))
			{
				return;
			}

			item._defaultGroupListKeys.Add(groupListKey);
		}

		public static bool IsCachedDefaultGroupValue(this TimelineAlertsReportItem item, string groupKey)
		{
			return item._defaultGroupKeys.Contains(groupKey);
		}
		
		public static bool IsCachedDefaultGroupListValue(this TimelineAlertsReportItem item, string groupListKey)
		{
			return item._defaultGroupListKeys.Contains(groupListKey);
		}

		public static ReportGroup GetGroupOrDefault(this TimelineAlertsReportItem item, string groupKey)
		{
			return item._groups.GetValueOrDefault(groupKey);
		}

		public static ReportGroupList GetGroupListOrDefault(this TimelineAlertsReportItem item, string groupListKey)
		{
			return item._groupLists.GetValueOrDefault(groupListKey);
		}

		public static ReportGroup GetGroupOrDefault(this TimelineAlertsReportItem item, int groupId)
		{
			var groupKey = item._groupsById.GetValueOrDefault(groupId);

			// An id that was never cached gives a null key, and without this check the lookup on
			// _groups would receive it.
			if (groupKey == null)
			{
				return null;
			}

			return item._groups.GetValueOrDefault(groupKey);
		}
	}
}
