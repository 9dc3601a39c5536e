/*
 * Pairs a document's content string with its metadata for transfer between the mapper and the
 * provider transaction.
 */
namespace Shared.Storage.DocumentDb
{
    public class DocumentRow
    {
        public string Content { get; private set; }
        public DocumentMetadata Metadata { get; private set; }

        public DocumentRow(string content, DocumentMetadata metadata)
        {
            Content = content;
            Metadata = metadata;
        }
    }
}
