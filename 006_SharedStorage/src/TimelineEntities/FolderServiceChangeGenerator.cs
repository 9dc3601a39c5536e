/*
 * Computes the Change records for folder create, update, rename and delete without applying them;
 * callers pass them back to TimelineEntityService.UpdateAsync. Each method reads the folder's
 * current change through TimelineEntityService, derives new changes with the supplied id
 * generators, and, for create and update, rejects any change whose key collides with another
 * entity. Rename is turned into a values update and routed through UpdateFoldersAsync, so it
 * shares the duplicate-key check. Delete first builds updates that detach every group in the
 * folder, found through the activity report database, and then appends the folder's delete change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;

namespace Shared.Storage.TimelineEntities
{
	public class FolderServiceChangeGenerator
	{
		private readonly TimelineEntityService _timelineEntityService;
		private readonly IActivityReportDatabase _activityReportDatabase;

		public FolderServiceChangeGenerator(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase)
		{
			_timelineEntityService = timelineEntityService;
			_activityReportDatabase = activityReportDatabase;
		}

		public async Task<Change[]> CreateFolderAsync(Timeline timeline, string folderName, string color, Func<RandomSequence> getNextChangeId, Func<int> getNextEntityId, CancellationToken cancellationToken)
		{
			// getNextChangeId and getNextEntityId are each called once here, even if the duplicate
			// check below then throws.
			var createTagChange = Change.CreateNew(getNextChangeId(), EntityTypes.Folder, getNextEntityId(), CreateFolderValues(folderName, color));

			// A non-null id means another entity already holds this folder's key, so the create is
			// rejected with TimelineEntityAlreadyExistsException instead of returning a change.
			bool duplicateKeyExists = (await _timelineEntityService.GetDuplicateKeyEntityIdAsync(timeline, createTagChange, cancellationToken).ConfigureAwait(false)) != null;
			if (duplicateKeyExists)
			{
				throw new TimelineEntityAlreadyExistsException("Folder already exists.");
			}

			return new[] { createTagChange };
		}

		public async Task<Change[]> UpdateFoldersAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
		{
			// Only ids that resolve to an existing folder change get an update; ids in
			// updatedValues with no folder are skipped without error.
			Change[] folderChanges = await GetExistingFolderChangesAsync(timeline, updatedValues.Keys.ToArray(), cancellationToken).ConfigureAwait(false);
			if (!folderChanges.Any())
			{
				return new Change[0];
			}

			// The new values are laid over the folder's current NewValues and the merged set is
			// passed through RemoveNullValues; any null that CreateUpdate returns is dropped.
			// Indexing updatedValues by EntityId is safe because the folders were looked up by its
			// keys.
			var folderUpdates = folderChanges.Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.AddOrReplaceWith(updatedValues[c.EntityId]).RemoveNullValues())).Where(c => c != null).ToArray();

			foreach (var folderUpdate in folderUpdates)
			{
				// Each update is checked on its own, so one duplicate key anywhere throws and the
				// whole batch returns nothing.
				bool duplicateKeyExists = (await _timelineEntityService.GetDuplicateKeyEntityIdAsync(timeline, folderUpdate, cancellationToken).ConfigureAwait(false)) != null;
				if (duplicateKeyExists)
				{
					throw new TimelineEntityAlreadyExistsException("Folder already exists.");
				}
			}

			return folderUpdates;
		}

		public async Task<Change[]> DeleteFolderAsync(Timeline timeline, int folderId, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
		{
			var folderChange = await GetExistingFolderChangeAsync(timeline, folderId, cancellationToken).ConfigureAwait(false);
			if (folderChange == null)
			{
				// A missing folder yields no changes rather than an error.
				return new Change[0];
			}

			// On a timeline whose schema type is "ManicTime/Documents", a folder whose key is the
			// WebSite or File document type cannot be deleted.
			if (timeline.Schema.Type.Name.Equals("ManicTime/Documents") && folderChange.NewValues.GetValueOrDefault<string>("key", null).IsAnyOf(Finkit.ManicTime.Shared.DocumentTracking.DocumentTypes.WebSite, Finkit.ManicTime.Shared.DocumentTracking.DocumentTypes.File))
			{
				throw new InvalidOperationException("Deleting Website or File document folders is not allowed.");
			}

			// Groups are detached before the folder delete is built, so their change ids are drawn
			// first and their updates come before the delete in the returned array.
			var groupChanges = await RemoveGroupsFromFolderAsync(timeline, folderId, getNextChangeId, cancellationToken).ConfigureAwait(false);

			var deleteFolderChange = folderChange.CreateDelete(getNextChangeId());

			return groupChanges.AppendItem(deleteFolderChange).ToArray();
		}

		/// <summary>
		/// Finds the folder's groups in the report database, loads their current changes by
		/// CurrentChangeId, and creates updates with "folderId" removed; a null from CreateUpdate
		/// is dropped.
		/// </summary>
		public async Task<Change[]> RemoveGroupsFromFolderAsync(Timeline timeline, int folderId, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
		{
			var existingFolderGroups = await _activityReportDatabase.EntityReportDatabase.GetGroupsByFolderIdsAsync(timeline.PublishKey, new[] { folderId }, cancellationToken).ConfigureAwait(false);

			var groupChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, existingFolderGroups.Select(g => g.CurrentChangeId).ToArray(), cancellationToken).ConfigureAwait(false);

			var updatedChanges = groupChanges.Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.Remove("folderId"))).Where(c => c != null).ToArray();

			return updatedChanges;
		}

		public async Task<Change[]> RenameFolderAsync(Timeline timeline, int folderId, string newName, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
		{
			var folderChange = await GetExistingFolderChangeAsync(timeline, folderId, cancellationToken).ConfigureAwait(false);
			if (folderChange == null)
			{
				return new Change[0];
			}

			// The rename values come from the schema-specific Folder operation for this timeline
			// type, given the folder's current key and the new name.
			var updateValues = new EntityValues(ChangeLogSchemaOperations.Folder(timeline.Schema.Type.Name).Rename(folderChange.NewValues.GetValueOrDefault<string>("key", null), newName));

			return await UpdateFoldersAsync(timeline, new Dictionary<int, EntityValues> { { folderId, updateValues } }, getNextChangeId, cancellationToken).ConfigureAwait(false);
		}

		private async Task<Change> GetExistingFolderChangeAsync(Timeline timeline, int folderId, CancellationToken cancellationToken)
		{
			var changes = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Folder, new[] { folderId }, cancellationToken).ConfigureAwait(false);
			// Returns null when the folder is absent; SingleOrDefault throws if more than one
			// change comes back for the id.
			return changes.SingleOrDefault();
		}

		private async Task<Change[]> GetExistingFolderChangesAsync(Timeline timeline, int[] folderIds, CancellationToken cancellationToken)
		{
			return await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Folder, folderIds, cancellationToken).ConfigureAwait(false);
		}

		private EntityValues CreateFolderValues(string name, string color)
		{
			// The folder name is stored as both "key" and "name", so the duplicate check on create
			// compares by name.
			return EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("key", name), new KeyValuePair<string, object>("name", name), new KeyValuePair<string, object>("color", color));
		}
	}
}
