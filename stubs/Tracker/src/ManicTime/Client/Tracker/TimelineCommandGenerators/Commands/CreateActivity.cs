// Stand-in for the client's tracker: a new activity, written to each timeline its details name.
namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class CreateActivity
    {
        public CreateActivity(TimelineActivity activity)
        {
            Activity = activity;
        }

        public TimelineActivity Activity { get; }
    }
}
