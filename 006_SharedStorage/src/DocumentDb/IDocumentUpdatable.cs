using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public interface IDocumentUpdatable : IDocumentQueryable
    {
        /// <summary>
        /// Create document.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Returns created document.</returns>
        Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken);

        /// <summary>
        /// Update document.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Returns updated document.</returns>
        Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken);
        /// <summary>
        /// Changes only the document's timestamp and returns the updated document.
        /// </summary>
        Task<T> UpdateTimestampAsync<T>(T document, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the number of deleted documents.
        /// </summary>
        Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken);
    }
}
