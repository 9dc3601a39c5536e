// Stand-in for the client's tracker: which timelines a batch of commands is for.
namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public enum TimelineCommandType
    {
        /// <summary>
        /// The computer-usage timeline.
        /// </summary>
        ComputerUsageUpdate,
        /// <summary>
        /// The applications timeline and, for activities with a document, the documents timeline.
        /// </summary>
        ConfirmedApplicationsUpdate
    }
}
