/*
 * Exposes folder operations on a timeline by passing a callback into
 * TimelineEntityService.UpdateAsync, which supplies id generators to FolderServiceChangeGenerator
 * and receives back the Change array it builds. Create, rename and bulk update are wrapped in
 * TimelineEntityHelper.CreateTimelineEntityUpdateResult, which turns that update into a
 * TimelineEntityUpdateResult, while delete only completes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.TimelineEntities
{
	public class FolderService
	{
		private readonly TimelineEntityService _timelineEntityService;
		private readonly FolderServiceChangeGenerator _folderServiceChangeGenerator;

		public FolderService(TimelineEntityService timelineEntityService, FolderServiceChangeGenerator folderServiceChangeGenerator)
		{
			_timelineEntityService = timelineEntityService;
			_folderServiceChangeGenerator = folderServiceChangeGenerator;
		}

		/// <summary>
		/// Uses the UpdateAsync overload whose callback also receives getNextEntityId, because a
		/// new folder needs a fresh entity id as well as a change id; the other operations touch
		/// existing entities and only need change ids.
		/// </summary>
		public async Task<TimelineEntityUpdateResult> CreateFolderAsync(Timeline timeline, string folderName, string color, CancellationToken cancellationToken)
		{
			return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
				await _timelineEntityService.UpdateAsync(timeline, async (getNextChangeId, getNextEntityId, ct) =>
					await _folderServiceChangeGenerator.CreateFolderAsync(timeline, folderName, color, getNextChangeId, getNextEntityId, ct), cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
		}

		public async Task<TimelineEntityUpdateResult> RenameFolderAsync(Timeline timeline, int folderId, string newName, CancellationToken cancellationToken)
		{
			return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
				await _timelineEntityService.UpdateAsync(timeline, async (getNextChangeId, ct) =>
					await _folderServiceChangeGenerator.RenameFolderAsync(timeline, folderId, newName, getNextChangeId, ct), cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
		}

		/// <summary>
		/// Unlike the other operations, the update is not wrapped, so the caller learns only that
		/// it finished and gets no TimelineEntityUpdateResult.
		/// </summary>
		public async Task DeleteFolderAsync(Timeline timeline, int folderId, CancellationToken cancellationToken)
		{
			await _timelineEntityService.UpdateAsync(timeline, async (getNextChangeId, ct) =>
				await _folderServiceChangeGenerator.DeleteFolderAsync(timeline, folderId, getNextChangeId, ct), cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// updatedValues is keyed by folder id, and each value is merged over that folder's current
		/// values by the generator.
		/// </summary>
		public async Task<TimelineEntityUpdateResult> UpdateFoldersAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, CancellationToken cancellationToken)
		{
			return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
				await _timelineEntityService.UpdateAsync(timeline, async (getNextChangeId, ct) =>
					await _folderServiceChangeGenerator.UpdateFoldersAsync(timeline, updatedValues, getNextChangeId, ct), cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
		}
	}
}
