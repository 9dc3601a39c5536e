/*
 * Reads activity report data for a timeline and bundles the activities with the group lists,
 * groups and folders they refer to. References are always resolved in the same order: group lists
 * from activities, then groups from activities and group lists, then folders from groups. Single
 * reads build their result in one pass through BuildActivityReaderResult. Streaming enumerations
 * hand each database batch to a handler that resolves the same chain, using LRU caches that live
 * for one enumeration call. GetUpdatesAsync replays timeline change log entries from a given
 * change id up to the report's subscription position and reports created, updated and deleted
 * entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ReportQueries.Usage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
	public partial class ActivityReader : IActivityReader
	{
		/// <summary>
		/// Source of activities and, through its EntityReportDatabase, of group lists, groups and
		/// folders keyed by timeline publish key.
		/// </summary>
		private readonly IActivityReportDatabase _activityReportDatabase;
		/// <summary>
		/// Used only by GetUpdatesAsync to page through a timeline's change log.
		/// </summary>
		private readonly ITimelineService _timelineService;

		public ActivityReader(
			IActivityReportDatabase activityReportDatabase,
			ITimelineService timelineService)
		{
			_activityReportDatabase = activityReportDatabase;
			_timelineService = timelineService;
		}

		/// <summary>
		/// Queries a single publish key. GetValueOrDefault yields null when the database returns no
		/// entry for it, and BuildActivityReaderResult then produces an empty result.
		/// </summary>
		public async Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime? fromTime, DateTime? toTime, bool getAllFolders, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var activities = await _activityReportDatabase.GetActivitiesAsync(new[] { timeline.PublishKey }, fromTime, toTime, cancellationToken).ConfigureAwait(false);
			return await BuildActivityReaderResult(timeline, activities.GetValueOrDefault(timeline.PublishKey), getAllFolders, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Passes getAllFolders as false, so only folders reached through the returned activities'
		/// groups are loaded.
		/// </summary>
		public async Task<ActivityReaderResult> GetLastCreatedActivitiesAsync(Timeline timeline, int count, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var activities = await _activityReportDatabase.GetLastCreatedActivitiesAsync(timeline.PublishKey, count, cancellationToken).ConfigureAwait(false);
			return await BuildActivityReaderResult(timeline, activities, false, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Applies change log entries after lastChangeId to the activities in the fromTime..toTime
		/// window. Activities are taken from the current database state, not from the change
		/// values. Changed group lists, groups and folders, plus those the changed activities
		/// reference, are then collected.
		/// </summary>
		public async Task<ActivityUpdateResult> GetUpdatesAsync(
			Timeline timeline,
			Report report,
			DateTime fromTime,
			DateTime toTime,
			bool getAllFolders,
			RandomSequence lastChangeId,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var result = new ActivityUpdateResult();
			// Returns an empty result when the report has no subscription position or is already
			// caught up. For example, with lastChangeId.Sequence 50 and a subscription at 50
			// nothing is read.
			if (report?.SubscriptionPosition == null
			    || report.SubscriptionPosition.Sequence <= lastChangeId.Sequence)
			{
				return result;
			}

			// Current activities in the window, keyed by ActivityId. An activity change is
			// reported as created or updated only when the activity is found here.
			var currentActivities = (await _activityReportDatabase.GetActivitiesAsync(new[] { timeline.PublishKey }, fromTime, toTime, cancellationToken))
				.SelectMany(kv => kv.Value)
				.ToDictionary(a => a.ActivityId, a => a);

			var updatedFolderIdsToCheck = new HashSet<int>();
			var updatedGroupIdsToCheck = new HashSet<int>();
			var updatedGroupListIdsToCheck = new HashSet<int>();
			// Holds each entity's values from before the first change seen in this call, so a
			// later change to the same entity cannot hide where it started.
			var oldStateByEntityId = new Dictionary<int, EntityValues>();

			TimelineChanges changes;
			// Number of changes requested per round trip.
			var batch = 1000;
			// Repeats until the last change fetched equals the timeline's last change id. It stops
			// early once a batch has nothing at or below the subscription position.
			do
			{
				changes = await _timelineService.GetNewChangesAsync(timeline.TimelineKey, lastChangeId, batch, cancellationToken).ConfigureAwait(false);
				// Keeps the refreshed timeline, whose PublishKey is used by the entity queries
				// after the loop.
				timeline = changes.Timeline;
				// Drops changes past the subscription position so the result never gets ahead of
				// what the report has subscribed to.
				var batchedChanges = changes.Changes.Where(c => c.ChangeId.Sequence <= report.SubscriptionPosition.Sequence).ToArray();
				if (batchedChanges.Length == 0)
				{
					break;
				}

				// Advances the cursor so the next request starts after this batch.
				lastChangeId = batchedChanges.Last().ChangeId;

				foreach (var change in batchedChanges)
				{
					if (!oldStateByEntityId.ContainsKey(change.EntityId))
					{
						// Overlays old values on new values and drops nulls, giving the pre-change
						// state. If the first change moves an activity from 10:00–11:00 to
						// 12:00–13:00, the old start and end win and the stored state is
						// 10:00–11:00.
						oldStateByEntityId[change.EntityId] = change.NewValues.AddOrReplaceWith(change.OldValues).RemoveNullValues();
					}

					// A delete removes the id from the check set. A later non-delete change adds
					// it back while the id stays in DeletedFolderIds. Groups and group lists below
					// follow the same pattern.
					if (change.EntityType == EntityTypes.Folder)
					{
						if (change.ChangeType == ChangeType.Delete)
						{
							result.DeletedFolderIds.Add(change.EntityId);
							updatedFolderIdsToCheck.Remove(change.EntityId);
						}
						else
						{
							updatedFolderIdsToCheck.Add(change.EntityId);
						}
					}

					if (change.EntityType == EntityTypes.Group)
					{
						if (change.ChangeType == ChangeType.Delete)
						{
							result.DeletedGroupIds.Add(change.EntityId);
							updatedGroupIdsToCheck.Remove(change.EntityId);
						}
						else
						{
							updatedGroupIdsToCheck.Add(change.EntityId);
						}
					}

					if (change.EntityType == EntityTypes.GroupList)
					{
						if (change.ChangeType == ChangeType.Delete)
						{
							result.DeletedGroupListIds.Add(change.EntityId);
							updatedGroupListIdsToCheck.Remove(change.EntityId);
						}
						else
						{
							updatedGroupListIdsToCheck.Add(change.EntityId);
						}
					}

					if (change.EntityType == EntityTypes.Activity)
					{
						// Implementation note:
						//  If activity is already in the filter list (i.e. timline/folder/time hasnt changed)
						//  the simply update it (if it is there) or delete it from the list.
						//  Otherwise it gets complicated.

						if (currentActivities.ContainsKey(change.EntityId))
						{
							// Overwrites existing, if there is one
							result.CreatedOrUpdatedActivities[change.EntityId] = currentActivities[change.EntityId];
						}
						else
						{
							//  We have to know what is/was in the result currently.

							// If timeine/folder/time stays the same we dont have to worry about it
							if (ActivityIsWithinTime(oldStateByEntityId[change.EntityId], fromTime, toTime))
							{
								// Deleted, or in range before and no longer among current activities
								result.CreatedOrUpdatedActivities.Remove(change.EntityId);
								// Only reached when the activity is not current but its original
								// state overlapped the window. With a 9:00–17:00 window and an
								// original 10:00–11:00 activity moved to another day, it is
								// reported deleted. If the original state lay outside the window,
								// nothing is reported.
								result.DeletedActivityIds.Add(change.EntityId);
							}
						}
					}
				}
			} while (!Equals(changes.Timeline.GetLastChangeId(), changes.Changes.Last().ChangeId));

			// Update groupLists
			var groupListIds = result.CreatedOrUpdatedActivities.Values
				.Where(a => a.GroupListId.HasValue)
				.Select(a => a.GroupListId!.Value)
				.Union(updatedGroupListIdsToCheck)
				.Distinct()
				.ToArray();

			// Loads group lists referenced by updated activities plus those changed in the log.
			// The query is skipped when there are none.
			Dictionary<int, ReportGroupList> groupListCache = !groupListIds.Any()
				? new Dictionary<int, ReportGroupList>()
				: (await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListIds, cancellationToken))
				.ToDictionary(gl => gl.GroupListId, gl => gl);

			// These groupLists have changes
			currentActivities.Values
				.Where(a => a.GroupListId.HasValue && updatedGroupListIdsToCheck.Contains(a.GroupListId!.Value))
				.Select(a => groupListCache[a.GroupListId!.Value])
				.Union(
					result.CreatedOrUpdatedActivities.Values
						.Where(a => a.GroupListId.HasValue)
						.Select(a => groupListCache[a.GroupListId!.Value]))
				.Distinct()
				.Each(gl => result.CreatedOrUpdatedGroupLists.Add(gl.GroupListId, gl));

			// Update groups
			var groupIds = result.CreatedOrUpdatedActivities.Values
				.Where(a => a.GroupId.HasValue)
				.Select(a => a.GroupId!.Value)
				.Union(currentActivities.Values
					.Where(a => a.GroupId.HasValue)
					.Select(a => a.GroupId!.Value))
				.Union(result.CreatedOrUpdatedGroupLists.Values
					.SelectMany(g => g.GroupIds))
				.Union(updatedGroupIdsToCheck)
				.Distinct()
				.ToArray();

			// Adds the group lists that contain any gathered group and are not cached yet.
			// Activities linked only through a group list can then be mapped to groups below.
			IEnumerable<ReportGroupList> groupListsContainingGroups = groupIds.Any()
				? (await _activityReportDatabase.EntityReportDatabase.GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false))
					.Where(gl => !groupListCache.ContainsKey(gl.GroupListId))
				: Enumerable.Empty<ReportGroupList>().ToArray();
			// Merges these group lists into the cache used by the groups step.
			groupListCache.AddRange(groupListsContainingGroups.ToDictionary(gl => gl.GroupListId));

			// Loads every gathered group once. The lookups below index this cache directly, so
			// each id they use must come from groupIds.
			var groupCache = !groupIds.Any()
				? new Dictionary<int, ReportGroup>()
				: (await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupIds, cancellationToken))
				.ToDictionary(g => g.GroupId, g => g);

			// These groups have changes
			currentActivities.Values
				.SelectMany(a => a.GroupId.HasValue
					? new[] { a.GroupId!.Value }
					: groupListCache.GetValueOrDefault(a.GroupListId!.Value)?.GroupIds ?? new int[0])
				.Where(g => updatedGroupIdsToCheck.Contains(g))
				.Select(g => groupCache[g])
				.Union(
					result.CreatedOrUpdatedActivities.Values
						.Where(a => a.GroupId.HasValue)
						.Select(a => groupCache[a.GroupId!.Value]))
				.Union(
					result.CreatedOrUpdatedGroupLists.Values
						.SelectMany(g => g.GroupIds)
						.Select(id => groupCache[id]))
				.Distinct()
				.Each(g => result.CreatedOrUpdatedGroups.Add(g.GroupId, g));

			// Update folders
			var folderIds = result.CreatedOrUpdatedGroups.Values
				.Where(g => g.FolderId.HasValue)
				.Select(g => g.FolderId!.Value)
				.Union(updatedFolderIdsToCheck)
				.Distinct()
				.ToArray();

			// With getAllFolders, every loaded folder is emitted. Otherwise only folders of
			// changed groups used by current activities, plus folders of emitted groups, are
			// emitted.
			var folderCache = !folderIds.Any()
				? new Dictionary<int, ReportFolder>()
				: (await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, folderIds, cancellationToken))
				.ToDictionary(f => f.FolderId, f => f);

			(getAllFolders
				? folderCache
				: currentActivities.Values
					.Where(a => a.GroupId.HasValue)
					.Select(a => groupCache[a.GroupId!.Value])
					.Where(g => g.FolderId.HasValue && updatedFolderIdsToCheck.Contains(g.FolderId!.Value))
					.Select(g => folderCache[g.FolderId!.Value])
					.Union(
						result.CreatedOrUpdatedGroups.Values
							.Where(g => g.FolderId.HasValue)
							.Select(g => folderCache[g.FolderId!.Value]))
					.Distinct()
					.Select(f => new KeyValuePair<int, ReportFolder>(f.FolderId, f)))
				.Each(day => result.CreatedOrUpdatedFolders.Add(day.Key, day.Value));

			// Deleted id lists may overlap with the created or updated dictionaries when an entity
			// was deleted and later changed in the same run.
			return result;
		}

		/// <summary>
		/// Streams activities of several timelines through day-of-week, hour-of-day and group key
		/// hash filters, calling onBatchReady once per database batch.
		/// </summary>
		public async Task EnumerateActivitiesWithTimelinePublishKeysAsync(
			Timeline[] timelines,
			DateTime fromTime,
			DateTime toTime,
			string[] groupKeyHashes,
			int shiftDayStart,
			UsageSingleGetDetailsQuery query,
			Func<ActivityReaderWithTimelinePublishKeyResult[], CancellationToken, Task> onBatchReady,
			bool orderAscending,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// An empty hash list could match no group, so the database is not queried and
			// onBatchReady is never called.
			if (groupKeyHashes.Length == 0)
			{
				return;
			}

			// A single enumeration covers all publish keys in batches of 1000.
			await _activityReportDatabase.EnumerateActivitiesWithTimelinePublishKeyAsync(
					timelines.Select(t => t.PublishKey).ToArray(),
					fromTime,
					toTime,
					batchSize: 1000,
					async (activities, ct) => await OnActivitiesWithTimelinePublishKeysBatchReady(activities, groupKeyHashes, shiftDayStart, query, onBatchReady, ct).ConfigureAwait(false),
					orderAscending,
					cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Filters one batch and resolves each remaining activity's group within its own timeline.
		/// </summary>
		private async Task OnActivitiesWithTimelinePublishKeysBatchReady(
			IReadOnlyList<ActivityReportActivityWithTimelinePublishKey> activities,
			string[] groupKeyHashes,
			int shiftDayStart,
			UsageSingleGetDetailsQuery query,
			Func<ActivityReaderWithTimelinePublishKeyResult[], CancellationToken, Task> onBatchReady,
			CancellationToken cancellationToken)
		{
			var matchedGroupsByTimelinePublishKey = new Dictionary<string, Dictionary<int, ReportGroup>>();
			// Keeps only activities with a direct GroupId. Activities tied to a group list alone
			// are dropped before the time filters run.
			var activitiesWithinRange = activities
				.Where(a => a.ActivityReportActivity.GroupId.HasValue)
				.Where(a => IsWithinDayOfWeek(a.ActivityReportActivity, query, shiftDayStart)
				            && IsWithinHourOfDay(a.ActivityReportActivity, query)).ToArray();

			// Grouping by publish key allows one group query per timeline instead of one per
			// activity.
			var grouped = activitiesWithinRange
				.Select(x => new { x.TimelinePublishKey, GroupId = x.ActivityReportActivity.GroupId })
				.GroupBy(x => x.TimelinePublishKey, x => x.GroupId!.Value);

			foreach (var groupedActivity in grouped)
			{
				// Keeps only groups whose hashed Key appears in groupKeyHashes.
				var matchedGroups = (await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(
						groupedActivity.Key,
						groupedActivity.Distinct().ToArray(),
						cancellationToken)
					.ConfigureAwait(false))
					.Where(g => groupKeyHashes.Contains(ReportHelper.CreateKeyHash(g.Key)))
					.ToDictionary(g => g.GroupId, g => g);
				// Each publish key appears once in the grouping, so Add never meets a duplicate
				// key.
				matchedGroupsByTimelinePublishKey.Add(groupedActivity.Key, matchedGroups);
			}

			// Every remaining activity's publish key has an entry because the dictionary was built
			// from the same array. Activities whose group did not match are removed here.
			var data = activitiesWithinRange
				.Where(a => matchedGroupsByTimelinePublishKey[a.TimelinePublishKey].GetValueOrDefault(a.ActivityReportActivity.GroupId!.Value) != null)
				.Select(a => new
				{
					ActivityWithTimelinePublishKey = a,
					ActivityReportGroup = matchedGroupsByTimelinePublishKey[a.TimelinePublishKey].GetValueOrDefault(a.ActivityReportActivity.GroupId!.Value)
				})
				.Select(a => new ActivityReaderWithTimelinePublishKeyResult
				{
					TimelinePublishKey = a.ActivityWithTimelinePublishKey.TimelinePublishKey,
					ActivityReportActivity = a.ActivityWithTimelinePublishKey.ActivityReportActivity,
					ActivityReportGroup = a.ActivityReportGroup
				})
				.ToArray();

			// Invoked even when every activity in the batch was filtered out, so the callback may
			// receive an empty array.
			await onBatchReady(data, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Enumerates the whole timeline, since null from and to times are passed to the database.
		/// </summary>
		public async Task EnumerateActivitiesAsync(Timeline timeline, Func<ActivityReaderResult, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Caches are created per call and shared by every batch of this enumeration, each
			// holding up to 1000 entries.
			var groupCache = new LruCache<int, ReportGroup>(1000);
			var groupListCache = new LruCache<int, ReportGroupList>(1000);
			var folderCache = new LruCache<int, ReportFolder>(1000);

			await _activityReportDatabase.EnumerateActivitiesAsync(
					timeline.PublishKey,
					null,
					null,
					batchSize: 1000,
					async (activities, ct) => await OnActivitiesBatchReady(timeline, activities, onBatchReady, groupCache, groupListCache, folderCache, ct).ConfigureAwait(false),
					orderAscending,
					cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Same as the overload above, but limited to the fromTime..toTime range.
		/// </summary>
		public async Task EnumerateActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, Func<ActivityReaderResult, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var groupCache = new LruCache<int, ReportGroup>(1000);
			var groupListCache = new LruCache<int, ReportGroupList>(1000);
			var folderCache = new LruCache<int, ReportFolder>(1000);

			await _activityReportDatabase.EnumerateActivitiesAsync(
					timeline.PublishKey,
					fromTime,
					toTime,
					batchSize: 1000,
					async (activities, ct) => await OnActivitiesBatchReady(timeline, activities, onBatchReady, groupCache, groupListCache, folderCache, ct).ConfigureAwait(false),
					orderAscending,
					cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Resolves one batch through the shared caches. Cache hits go in first, then only the
		/// misses are loaded in one query per entity type, and the loaded items are added to the
		/// cache.
		/// </summary>
		private async Task OnActivitiesBatchReady(Timeline timeline, IReadOnlyList<ActivityReportActivity> activities, Func<ActivityReaderResult, CancellationToken, Task> onBatchReady, LruCache<int, ReportGroup> groupCache, LruCache<int, ReportGroupList> groupListCache, LruCache<int, ReportFolder> folderCache, CancellationToken cancellationToken)
		{
			var result = new ActivityReaderResult();
			activities.Each(a => result.Activities.Add(a.ActivityId, a));

			cancellationToken.ThrowIfCancellationRequested();

			// Update groupLists
			var groupListIds = result.Activities.Values
				.Where(a => a.GroupListId.HasValue)
				.Select(a => a.GroupListId!.Value)
				.Distinct()
				.ToArray();
			// Cache hits are copied into the result, and the ids still absent from it are the ones
			// loaded next.
			groupListIds.Select(groupListCache.GetValueOrDefault)
				.Where(gl => gl != null)
				.Each(gl => result.GroupLists.Add(gl.GroupListId, gl));

			// An id the database does not return stays missing from GroupLists, and the next batch
			// queries it again.
			var groupListIdsToLoad = groupListIds.Where(id => !result.GroupLists.ContainsKey(id)).ToArray();
			if (groupListIdsToLoad.Any())
			{
				var groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListIdsToLoad, cancellationToken).ConfigureAwait(false);
				groupLists.Each(gl =>
				{
					groupListCache.Add(gl.GroupListId, gl);
					result.GroupLists.Add(gl.GroupListId, gl);
				});
			}

			cancellationToken.ThrowIfCancellationRequested();

			// Update groups
			var groupIds = result.Activities.Values
				.Where(a => a.GroupId.HasValue)
				.Select(a => a.GroupId!.Value)
				.Union(result.GroupLists.Values
					.SelectMany(g => g.GroupIds!))
				.Distinct()
				.ToArray();
			// Group ids come from the activities and from every group list in the result, whether
			// it was cached or just loaded.
			groupIds.Select(groupCache.GetValueOrDefault)
				.Where(g => g != null)
				.Each(g => result.Groups.Add(g.GroupId, g));

			// Same pattern as for group lists: only ids not found in the cache go to the database.
			var groupIdsToLoad = groupIds.Where(id => !result.Groups.ContainsKey(id)).ToArray();
			if (groupIdsToLoad.Any())
			{
				var groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupIdsToLoad, cancellationToken).ConfigureAwait(false);
				groups.Each(g =>
				{
					groupCache.Add(g.GroupId, g);
					result.Groups.Add(g.GroupId, g);
				});
			}

			cancellationToken.ThrowIfCancellationRequested();

			// Update folders
			var folderIds = result.Groups.Values
				.Where(g => g.FolderId.HasValue)
				.Select(g => g.FolderId!.Value)
				.Distinct()
				.ToArray();
			// Folder ids come only from groups already in the result, so folders depend on the
			// group step having finished.
			folderIds.Select(folderCache.GetValueOrDefault)
				.Where(f => f != null)
				.Each(f => result.Folders.Add(f.FolderId, f));

			var folderIdsToLoad = folderIds.Where(id => !result.Folders.ContainsKey(id)).ToArray();
			if (folderIdsToLoad.Any())
			{
				var folders = await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, folderIdsToLoad, cancellationToken).ConfigureAwait(false);
				folders.Each(f =>
				{
					folderCache.Add(f.FolderId, f);
					result.Folders.Add(f.FolderId, f);
				});
			}

			// The callback is awaited before the next batch is processed.
			await onBatchReady(result, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Resolves the reference chain for a fixed set of activities without caching. Null
		/// activities yield an empty result.
		/// </summary>
		private async Task<ActivityReaderResult> BuildActivityReaderResult(Timeline timeline, ActivityReportActivity[] activities, bool getAllFolders, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var result = new ActivityReaderResult();
			if (activities != null)
			{
				// ToDictionary fails if two activities share an ActivityId.
				result.Activities.AddRange(activities.ToDictionary(a => a.ActivityId, a => a));
			}

			var groupListIds = result.Activities.Values
				.Where(a => a.GroupListId.HasValue)
				.Select(a => a.GroupListId!.Value)
				.Distinct()
				.ToArray();
			// Each entity query is skipped when it has no ids.
			if (groupListIds.Any())
			{
				(await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListIds, cancellationToken).ConfigureAwait(false))
					.Each(gl => result.GroupLists.Add(gl.GroupListId, gl));
			}

			cancellationToken.ThrowIfCancellationRequested();

			// Groups reached through group lists are included, so a group list's members are
			// present even if no activity names them directly.
			var groupIds = result.Activities.Values
				.Where(a => a.GroupId.HasValue)
				.Select(a => a.GroupId!.Value)
				.Union(result.GroupLists.Values
					.SelectMany(gl => gl.GroupIds!))
				.Distinct()
				.ToArray();
			if (groupIds.Any())
			{
				(await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false))
					.Each(g => result.Groups.Add(g.GroupId, g));
			}

			cancellationToken.ThrowIfCancellationRequested();

			// With getAllFolders the id list is null, and the check below lets the folder query
			// run with null instead of being skipped as an empty list is.
			var folderIds = getAllFolders
				? null
				: result.Groups.Values
					.Where(g => g.FolderId.HasValue)
					.Select(g => g.FolderId!.Value)
					.Distinct()
					.ToArray();
			if (folderIds == null || folderIds.Any())
			{
				(await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, folderIds, cancellationToken).ConfigureAwait(false))
					.Each(f => result.Folders.Add(f.FolderId, f));
			}

			return result;
		}

		/// <summary>
		/// Overlap test with exclusive ends. For a 9:00–17:00 window, an interval of 8:00–9:00 does
		/// not match because 9:00 &gt; 9:00 is false, while 16:30–18:00 does match.
		/// </summary>
		private bool ActivityIsWithinTime(EntityValues entityValues, DateTime fromTime, DateTime toTime)
		{
			var timeInterval = entityValues.GetActivityTimeInterval();
			return timeInterval.StartLocal < toTime && timeInterval.EndLocal > fromTime;
		}
	}
}
