/*
 * Adds writes to the storage queries inside a disposable transaction. Create, update and
 * timestamp-only update take the new timestamp from the caller and return the resulting metadata.
 * Delete returns a count, and the transaction also offers sequence reads, commit and rollback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public interface IDocumentDatabaseProviderTransaction : IDisposable, IDocumentDatabaseProviderQueryable
    {
        Task<DocumentMetadata> CreateAsync(string documentType, DocumentRow row, string sequenceName, string newTimestamp, CancellationToken cancellationToken);

        Task<DocumentMetadata> UpdateAsync(string documentType, DocumentRow row, string newTimestamp, CancellationToken cancellationToken);

        Task<DocumentMetadata> UpdateTimestampAsync(string documentType, DocumentMetadata metadata, string newTimestamp, CancellationToken cancellationToken);

        Task<int> DeleteAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);

        Task<int?> GetCurrentSequenceValueAsync(string sequenceName, CancellationToken cancellationToken);

        Task CommitAsync(CancellationToken cancellationToken);

        Task RollbackAsync(CancellationToken cancellationToken);
    }
}
