/*
 * Immutable record of a group read from the source database, with its display data, raw 16 and 32
 * pixel icon bytes, an optional folder link, text data, key and two flags. The constructor stores
 * every value as passed, without validating it or copying the icon arrays.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceGroup
    {
        public int GroupId { get; }
        public string DisplayName { get; }
        public int Color { get; }
        public byte[] Icon16 { get; }
        public byte[] Icon32 { get; }
        /// <summary>
        /// Null when the group is not in any folder.
        /// </summary>
        public int? FolderId { get; }
        public string TextData { get; }
        public string Key { get; }
        public bool DeleteWhenNotUsed { get; }
        public bool SkipColor { get; }

        public SourceGroup(int groupId, string displayName, int color, byte[] icon16, byte[] icon32, int? folderId, string textData, string key, bool deleteWhenNotUsed, bool skipColor)
        {
            GroupId = groupId;
            DisplayName = displayName;
            Color = color;
            Icon16 = icon16;
            Icon32 = icon32;
            FolderId = folderId;
            TextData = textData;
            Key = key;
            DeleteWhenNotUsed = deleteWhenNotUsed;
            SkipColor = skipColor;
        }

        /// <summary>
        /// Returns a new instance that differs only in having a null FolderId, and it shares the
        /// same icon arrays. The original instance is left unchanged.
        /// </summary>
        public SourceGroup WithoutFolder()
        {
            return new SourceGroup(
                groupId: GroupId,
                displayName: DisplayName,
                color: Color,
                icon16: Icon16,
                icon32: Icon32,
                folderId: null,
                textData: TextData,
                key: Key,
                deleteWhenNotUsed: DeleteWhenNotUsed,
                skipColor: SkipColor);
        }
    }
}
