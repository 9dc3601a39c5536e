/*
 * Carries what saving a tag activity returns: the updated timeline, the changes added to it, and
 * the activities as read after the update, all set once in the constructor.
 */
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Tagging
{
	public class SaveTagActivityResult
	{
		public Timeline UpdatedTimeline { get; }

		public Change[] AddedChanges { get; }

		public ActivityReaderResult ActivitiesAfterUpdate { get; }

		public SaveTagActivityResult(
			Timeline updatedTimeline,
			Change[] addedChanges,
			ActivityReaderResult activitiesAfterUpdate)
		{
			UpdatedTimeline = updatedTimeline;
			AddedChanges = addedChanges;
			ActivitiesAfterUpdate = activitiesAfterUpdate;
		}
	}
}
