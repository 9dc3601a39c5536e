/*
 * Adds a bulk color change for folders, built as a values update through
 * FolderService.UpdateFoldersAsync.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;

namespace Shared.Storage.TimelineEntities
{
	public static class FolderServiceExtensions
	{
		public static Task ChangeFolderColorAsync(this FolderService folderService, Timeline timeline, int[] folderIds, string newColor, CancellationToken cancellationToken)
		{
			var updateValues = new EntityValues(ChangeLogSchemaOperations.Folder(timeline.Schema.Type.Name).ChangeColor(newColor));
			// Every folder id maps to the same EntityValues instance; a repeated id in folderIds
			// makes ToDictionary throw ArgumentException before any update runs.
			return folderService.UpdateFoldersAsync(timeline, folderIds.ToDictionary(id => id, id => updateValues), cancellationToken);
		}
	}
}
