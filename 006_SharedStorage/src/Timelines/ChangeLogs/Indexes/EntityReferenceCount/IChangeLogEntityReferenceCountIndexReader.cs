/*
 * Read-only reference-count index that only answers whether one entity id is referenced in a
 * change log.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
    public interface IChangeLogEntityReferenceCountIndexReader : IChangeLogIndexName
    {
        Task<bool> IsEntityReferencedAsync(string changeLogKey, int entityId, CancellationToken cancellationToken);
    }
}
