// Stand-in for the client's tracker: what it publishes, each event at the time it saw it.
using System;

namespace ManicTime.Client.Tracker.EventTracking.TrackerEvents
{
    public abstract class TrackerEvent
    {
        public DateTimeOffset Time { get; set; }
    }
}
