namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags
{
    /// <summary>
    /// The "PinnedTags" setting document.
    /// </summary>
    public class SourcePinnedTagsDocument
    {
        public SourcePinnedTag[] PinnedTags { get; set; }

        public SourcePinnedTag[] ToTags()
        {
            // Returns the document's own array, not a copy. It is null when PinnedTags was not
            // set.
            return PinnedTags;
        }
    }
}
