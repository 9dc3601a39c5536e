/*
 * Pairs a content id with its bytes; the constructor keeps the given array reference rather than a
 * copy.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ContentRow
    {
        public ContentRow(int contentId, byte[] content)
        {
            ContentId = contentId;
            Content = content;
        }

        public int ContentId { get; private set; }
        public byte[] Content { get; private set; }
    }
}
