/*
 * Declares typed document reads chosen by a DocumentQuery: documents of T, their metadata or
 * timestamps, a count, and the current sequence value for T, which may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public interface IDocumentQueryable
    {
        Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken);

        Task<DocumentMetadata[]> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken);

        Task<DocumentTimestamp[]> GetTimestampsAsync<T>(DocumentQuery query, CancellationToken cancellationToken);

        Task<int> CountAsync<T>(DocumentQuery query, CancellationToken cancellationToken);

        Task<int?> GetCurrentSequenceValueAsync<T>(CancellationToken cancellationToken);
    }
}
