/*
 * Holds a snapshot of a timeline's activities, groups, group lists and folders for one time range,
 * tagged with the subscription position it was read at. Update does not edit this snapshot. It
 * copies the current contents into a fresh ActivityReaderResult, applies an incremental change set
 * and returns a new instance built by the constructor. The constructor also derives
 * case-insensitive key-to-id maps, so the key lookups resolve through these maps to the id-keyed
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Intervals;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineAlerts
{
	public class TimestampedTimelineState
	{
		public RandomSequence SubscriptionPosition { get; }
		public Dictionary<int, ActivityReportActivity> Activities { get; }
		public ReadOnlyDictionary<int, ReportGroup> Groups { get; }
		public ReadOnlyDictionary<int, ReportGroupList> GroupLists { get; }
		public ReadOnlyDictionary<int, ReportFolder> Folders { get; }
		/// <summary>
		/// Built from Groups in the constructor and never changed afterwards, so it always matches
		/// Groups.
		/// </summary>
		private ReadOnlyDictionary<string, int> _groupKeyToIdMap { get; }
		private ReadOnlyDictionary<string, int> _groupListKeyToIdMap { get; }
		public Interval<DateTime> Range { get; }

		public TimestampedTimelineState(Interval<DateTime> range, ActivityReaderResult activityReaderResult, RandomSequence subscriptionPosition)
		{
			Range = range;
			Activities = activityReaderResult.Activities.ToDictionary();
			Groups = activityReaderResult.Groups.ToReadOnlyDictionary(x => x.Key, x => x.Value);
			GroupLists = activityReaderResult.GroupLists.ToReadOnlyDictionary(x => x.Key, x => x.Value);
			Folders = activityReaderResult.Folders.ToReadOnlyDictionary(x => x.Key, x => x.Value);
			_groupKeyToIdMap = Groups.ToReadOnlyDictionary(g => g.Value.Key, g => g.Value.GroupId, StringComparer.OrdinalIgnoreCase); // Required for faster ReportGroup search without linear scan
			_groupListKeyToIdMap = GroupLists.ToReadOnlyDictionary(g => g.Value.Key, g => g.Value.GroupListId, StringComparer.OrdinalIgnoreCase); // Required for faster ReportGroupList search without linear scan
			SubscriptionPosition = subscriptionPosition;
		}

		public TimestampedTimelineState Update(Interval<DateTime> range, ActivityUpdateResult activityUpdateResult, RandomSequence subscriptionPosition)
		{
			// A snapshot covers exactly one range, so a change set for a different interval cannot
			// be merged into it.
			if (!Range.Equals(range))
			{
				throw new InvalidOperationException("Timeline state can only be updated with time interval");
			}

			// An unchanged position means there is nothing new to apply, and the same instance is
			// returned instead of a copy.
			if (SubscriptionPosition.Equals(subscriptionPosition))
			{
				return this;
			}

			var activityReaderResult = new ActivityReaderResult();
			activityReaderResult.Activities.AddRange(Activities);
			activityReaderResult.Groups.AddRange(Groups);
			activityReaderResult.GroupLists.AddRange(GroupLists);
			activityReaderResult.Folders.AddRange(Folders);

			// Upserts run before deletes for every kind of item, so an id that is both updated and
			// deleted in one change set ends up removed. Example: activity 4 is updated, then
			// deleted, and is absent from the result.
			foreach (var activity in activityUpdateResult.CreatedOrUpdatedActivities)
			{
				activityReaderResult.Activities[activity.Key] = activity.Value;
			}

			foreach (var activityId in activityUpdateResult.DeletedActivityIds)
			{
				activityReaderResult.Activities.Remove(activityId);
			}

			foreach (var group in activityUpdateResult.CreatedOrUpdatedGroups)
			{
				activityReaderResult.Groups[group.Key] = group.Value;
			}

			foreach (var groupId in activityUpdateResult.DeletedGroupIds)
			{
				activityReaderResult.Groups.Remove(groupId);
			}

			foreach (var groupList in activityUpdateResult.CreatedOrUpdatedGroupLists)
			{
				activityReaderResult.GroupLists[groupList.Key] = groupList.Value;
			}

			foreach (var groupListId in activityUpdateResult.DeletedGroupListIds)
			{
				activityReaderResult.GroupLists.Remove(groupListId);
			}

			foreach (var folder in activityUpdateResult.CreatedOrUpdatedFolders)
			{
				activityReaderResult.Folders[folder.Key] = folder.Value;
			}

			foreach (var folderId in activityUpdateResult.DeletedFolderIds)
			{
				activityReaderResult.Folders.Remove(folderId);
			}

			// Rebuilding through the constructor recomputes the key-to-id maps from the merged
			// groups and group lists.
			return new TimestampedTimelineState(range, activityReaderResult, subscriptionPosition);
		}

		public ReportGroup GetGroupById(int id)
		{
			return Groups.GetValueOrDefault(id);
		}
		
		public ReportGroup GetGroupByKey(string key)
		{
			var groupId = _groupKeyToIdMap.GetValueOrDefault(key);

			// A missing key yields the int default 0, so id 0 is read as not found here.
			if (groupId == 0)
			{
				return null;
			}

			return Groups.GetValueOrDefault(groupId);
		}

		public ReportGroupList GetGroupListByKey(string key)
		{
			var groupListId = _groupListKeyToIdMap.GetValueOrDefault(key);

			if (groupListId == 0)
			{
				return null;
			}

			return GroupLists.GetValueOrDefault(groupListId);
		}

		/// <summary>
		/// Shared empty state with a null range, no contents and position zero. The reader returns
		/// it when no consistent read is possible.
		/// </summary>
		public static TimestampedTimelineState NoResult = new TimestampedTimelineState(null, new ActivityReaderResult(), RandomSequence.Zero);
	}
}
