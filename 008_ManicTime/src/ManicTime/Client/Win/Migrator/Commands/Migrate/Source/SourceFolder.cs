/*
 * Immutable record of one folder read from the source database, holding its id, display name,
 * integer color and key exactly as passed in.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceFolder
    {
        public int FolderId { get; }
        public string DisplayName { get; }
        public int Color { get; }
        public string Key { get; }

        public SourceFolder(int folderId, string displayName, int color, string key)
        {
            FolderId = folderId;
            DisplayName = displayName;
            Color = color;
            Key = key;
        }
    }
}
