/*
 * Bundles what deleting a tag activity returns: the timeline as it stands afterwards and the
 * changes the deletion added.
 */
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Tagging
{
	public class DeleteTagActivityResult
	{
		public Timeline UpdatedTimeline { get; }

		public Change[] AddedChanges { get; }

		public DeleteTagActivityResult(Timeline updatedTimeline, Change[] addedChanges)
		{
			UpdatedTimeline = updatedTimeline;
			AddedChanges = addedChanges;
		}
	}
}
