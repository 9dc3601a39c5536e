// Stand-in for the client's tracker: an activity on one timeline: its name and its group (Group set when the tracker knows the group's details).
namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class ActivityTimelineDetails
    {
        public string TimelineType { get; set; }
        public string Name { get; set; }
        public string GroupKey { get; set; }
        public TimelineGroup Group { get; set; }
    }
}
