// Stand-in for the client's tracker (the part that watches the desktop): the event source that 004 observes.
using System;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;

namespace ManicTime.Client.Tracker.EventTracking
{
    public interface IEventTracker
    {
        IObservable<TrackerEvent> Observe();

        void Start();

        void Stop();
    }
}
