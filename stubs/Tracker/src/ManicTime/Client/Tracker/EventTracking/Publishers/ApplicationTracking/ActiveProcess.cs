// Stand-in for the tracker's application tracking: the process of the active window.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
    }
}
