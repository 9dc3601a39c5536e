namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags
{
    /// <summary>
    /// One pinned tag combination; PinIndex is its place in the pinned list.
    /// </summary>
    public class SourcePinnedTag
    {
        public string[] Tags { get; set; }
        public bool IsBillable { get; set; }
        public string Notes { get; set; }
        public int PinIndex { get; set; }
    }
}
