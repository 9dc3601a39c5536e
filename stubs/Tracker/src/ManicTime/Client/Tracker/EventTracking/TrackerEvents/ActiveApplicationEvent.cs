// Stand-in for the client's tracker: the application in front from this time on, with its window title.
namespace ManicTime.Client.Tracker.EventTracking.TrackerEvents
{
    public class ActiveApplicationEvent : TrackerEvent
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string WindowTitle { get; set; }
    }
}
