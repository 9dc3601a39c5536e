// Stand-in for the tracker's application tracking: whether a tracked application still runs.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public enum ApplicationStatus
    {
        Running,
        Terminated
    }
}
