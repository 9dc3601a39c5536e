/*
 * Cached tags for one tag source instance, with a timestamp kept as a string.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
    public class SourceTagSourceInstanceCacheDocument
    {
        public SourceTagSourceItem[] Tags { get; set; }
        public string Timestamp { get; set; }
        public int TagSourceInstanceId { get; set; }
    }
}
