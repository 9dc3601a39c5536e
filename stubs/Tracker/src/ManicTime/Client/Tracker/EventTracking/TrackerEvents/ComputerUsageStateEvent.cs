// Stand-in for the client's tracker: the computer's usage state (Active, Away, SessionLocked, PowerOff) from this time on.
namespace ManicTime.Client.Tracker.EventTracking.TrackerEvents
{
    public class ComputerUsageStateEvent : TrackerEvent
    {
        public string State { get; set; }
    }
}
