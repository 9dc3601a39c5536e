using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
    /// <summary>
    /// A page of public changes read from one side, with that side's state as it was read.
    /// </summary>
    public class TimelineSynchroniationChanges
    {
        public TimelineSynchroniationChanges(TimelineSynchronizationState timelineSynchronizationState, Change[] changes)
        {
            TimelineSynchronizationState = timelineSynchronizationState;
            Changes = changes;
        }

        public TimelineSynchronizationState TimelineSynchronizationState { get; }

        public Change[] Changes { get; }
    }
}
