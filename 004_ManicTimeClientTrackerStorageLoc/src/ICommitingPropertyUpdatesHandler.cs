/*
 * Contract that turns a timeline's array of changes into a TimelinePropertyUpdates result.
 */
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public interface ICommitingPropertyUpdatesHandler
    {
        TimelinePropertyUpdates CreatePropertyUpdates(
            Timeline timeline,
            Change[] changes);
    }
}
