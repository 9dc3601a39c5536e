/*
 * Declares the storage-level queries behind document access, each scoped by a document type
 * string: full rows, metadata only, timestamps only, or a count for a DocumentQuery.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public interface IDocumentDatabaseProviderQueryable
    {
        Task<DocumentRow[]> QueryAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);

        Task<DocumentMetadata[]> QueryMetadataAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);

        Task<DocumentTimestamp[]> QueryTimestampsAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);

        Task<int> CountAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);
    }
}
