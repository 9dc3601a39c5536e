/*
 * Tag source instance record: provider id, name, starting tags, approval flag and its settings as
 * one serialized string.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
    public class SourceTagSourceInstanceDocument
    {
        public string ServiceProviderId { get; set; }
        public string Name { get; set; }
        public string[] StartingTags { get; set; }
        public bool IsApprovedTagSource { get; set; }
        public string SerializedSettings { get; set; }
        public int DocumentId { get; set; }
    }
}
