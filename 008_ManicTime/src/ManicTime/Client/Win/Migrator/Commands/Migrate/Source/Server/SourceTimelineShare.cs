/*
 * Links a local TimelineId to a server timeline id for a given ServerId, with an update state key.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server
{
    public class SourceTimelineShare
    {
        public int TimelineShareId { get; set; }
        public int ServerId { get; set; }
        public int TimelineId { get; set; }
        public string ServerTimelineId { get; set; }
        public string UpdateStateKey { get; set; }
    }
}
