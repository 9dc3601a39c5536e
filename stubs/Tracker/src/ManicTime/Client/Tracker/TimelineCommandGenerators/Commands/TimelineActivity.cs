// Stand-in for the client's tracker: an activity as the tracker saw it, with what it is on each timeline.
using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class TimelineActivity
    {
        public Guid Key { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        /// <summary>
        /// Set for a remote session's activity; this tracker sees none.
        /// </summary>
        public string RemoteClientAddress { get; set; }
        public ActivityTimelineDetails[] TimelineDetails { get; set; }
    }
}
