/*
 * Pairs one timeline state with an array of changes so both can be passed or returned together;
 * neither is replaced after construction.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public class TimelineChanges
    {
        public TimelineChanges(Timeline timeline, Change[] changes)
        {
            Timeline = timeline;
            Changes = changes;
        }

        public Timeline Timeline { get; }
        public Change[] Changes { get; }
    }
}
