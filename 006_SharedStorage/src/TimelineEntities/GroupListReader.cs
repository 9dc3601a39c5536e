/*
 * Reads group lists from the activity report database and assembles a GroupListReaderResult
 * holding the lists, the groups they reference and the folders those groups belong to. The four
 * GetGroupListsAsync-style overloads differ only in how lists are selected: all lists, by id, by
 * key, or containing given groups. Each can first wait for the activity report, then fills
 * GroupLists and calls AddGroupsToResultAsync, which calls AddFoldersToResultAsync, so data is
 * loaded in the order lists, groups, folders. Every lookup is scoped by the timeline's PublishKey.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineEntities
{
	public class GroupListReader
	{
		private readonly TimelineEntityService _timelineEntityService;
		private readonly IActivityReportDatabase _activityReportDatabase;

		public GroupListReader(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase)
		{
			_timelineEntityService = timelineEntityService;
			_activityReportDatabase = activityReportDatabase;
		}

		/// <summary>
		/// When waitForReport is true, the read waits on WaitForActivityReportAsync first; when
		/// false it reads whatever the report database holds now.
		/// </summary>
		public async Task<GroupListReaderResult> GetGroupListsAsync(Timeline timeline, bool waitForReport, CancellationToken cancellationToken)
		{
			if (waitForReport)
			{
				await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
			}

			var result = new GroupListReaderResult();

			(await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false)).Each(gl =>
			{
				// Dictionary.Add throws if the query returns two lists with the same GroupListId.
				result.GroupLists.Add(gl.GroupListId, gl);
			});

			await AddGroupsToResultAsync(timeline.PublishKey, result, cancellationToken).ConfigureAwait(false);

			return result;
		}

		/// <summary>
		/// Same flow as the overload above, but only for the lists whose ids are given.
		/// </summary>
		public async Task<GroupListReaderResult> GetGroupListsAsync(Timeline timeline, int[] groupListIds, bool waitForReport, CancellationToken cancellationToken)
		{
			if (waitForReport)
			{
				await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
			}

			var result = new GroupListReaderResult();

			(await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListIds, cancellationToken).ConfigureAwait(false)).Each(gl =>
			{
				result.GroupLists.Add(gl.GroupListId, gl);
			});

			await AddGroupsToResultAsync(timeline.PublishKey, result, cancellationToken).ConfigureAwait(false);

			return result;
		}

		/// <summary>
		/// Same flow, selecting lists by key instead of id.
		/// </summary>
		public async Task<GroupListReaderResult> GetGroupListsAsync(Timeline timeline, string[] groupListKeys, bool waitForReport, CancellationToken cancellationToken)
		{
			if (waitForReport)
			{
				await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
			}

			var result = new GroupListReaderResult();

			(await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListKeys, cancellationToken).ConfigureAwait(false)).Each(gl =>
			{
				result.GroupLists.Add(gl.GroupListId, gl);
			});

			await AddGroupsToResultAsync(timeline.PublishKey, result, cancellationToken).ConfigureAwait(false);

			return result;
		}

		/// <summary>
		/// Same flow, selecting every list that contains any of the given group ids.
		/// </summary>
		public async Task<GroupListReaderResult> GetGroupListsContainingGroupIdsAsync(Timeline timeline, int[] groupIds, bool waitForReport, CancellationToken cancellationToken)
		{
			if (waitForReport)
			{
				await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
			}

			var result = new GroupListReaderResult();

			(await _activityReportDatabase.EntityReportDatabase.GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false)).Each(gl =>
			{
				result.GroupLists.Add(gl.GroupListId, gl);
			});

			await AddGroupsToResultAsync(timeline.PublishKey, result, cancellationToken).ConfigureAwait(false);

			return result;
		}

		private async Task AddGroupsToResultAsync(string timelinePublishKey, GroupListReaderResult result, CancellationToken cancellationToken)
		{
			// Lists can share groups, so ids are de-duplicated before the query; lists {1,2} and
			// {2,3} give the ids 1, 2 and 3.
			var groupIds = result.GroupLists.Values.SelectMany(gl => gl.GroupIds).Distinct().ToArray();

			// With no groups the query is skipped, and folders are not loaded either because that
			// step only runs here.
			if (groupIds.Any())
			{
				(await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(timelinePublishKey, groupIds, cancellationToken).ConfigureAwait(false)).Each(g =>
				{
					result.Groups.Add(g.GroupId, g);
				});

				await AddFoldersToResultAsync(timelinePublishKey, result, cancellationToken).ConfigureAwait(false);
			}
		}

		private async Task AddFoldersToResultAsync(string timelinePublishKey, GroupListReaderResult result, CancellationToken cancellationToken)
		{
			// Groups without a FolderId contribute nothing, and shared folders are requested once.
			var folderIds = result.Groups.Values.Where(g => g.FolderId.HasValue).Select(g => g.FolderId.Value).Distinct().ToArray();

			if (folderIds.Any())
			{
				(await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timelinePublishKey, folderIds, cancellationToken).ConfigureAwait(false)).Each(f =>
				{
					result.Folders.Add(f.FolderId, f);
				});
			}
		}
	}
}
