/*
 * Read-only paging access to the type-and-id change index, reading up to maxCount entries of one
 * entity type from a starting id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    public interface IChangeLogEntityChangeByEntityTypeAndIdIndexReader  : IChangeLogIndexName
    {
        Task<ChangeLogEntityChangeWithBaseState[]> GetAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount, CancellationToken cancellationToken);
    }
}
