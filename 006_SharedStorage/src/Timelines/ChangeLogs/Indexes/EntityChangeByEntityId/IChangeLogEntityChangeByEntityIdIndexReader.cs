/*
 * Read-only side of the entity-id change index, named through IChangeLogIndexName, that queries
 * one change log for several ids at once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    public interface IChangeLogEntityChangeByEntityIdIndexReader : IChangeLogIndexName
    {
        Task<ChangeLogEntityChange[]> GetAsync(string changeLogKey, IEnumerable<int> entityIds, CancellationToken cancellationToken);
    }
}
