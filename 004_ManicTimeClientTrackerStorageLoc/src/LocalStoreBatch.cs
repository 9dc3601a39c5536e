using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// Events taken from the queue in one go, with what writing them has got to: their commands once
    /// generated, the timelines already written, and the timeline being written.
    /// </summary>
    public class LocalStoreBatch
    {
        public LocalStoreBatch(TrackerEvent[] events)
        {
            Events = events;
        }

        public TrackerEvent[] Events { get; }

        public Dictionary<TimelineCommandType, object[]> CommandsByCommandType { get; set; }

        public HashSet<string> CommitedTimelineKeys { get; } = new HashSet<string>();

        public LocalStoreChangeGeneratorTimelineState CommitingChangeGeneratorTimelineState { get; set; }
    }
}
