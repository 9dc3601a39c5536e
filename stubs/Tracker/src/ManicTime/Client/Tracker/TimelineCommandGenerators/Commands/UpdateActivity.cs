// Stand-in for the client's tracker: new times for an activity created by an earlier batch (a null time stays as it is).
using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class UpdateActivity
    {
        public Guid ActivityKey { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
    }
}
