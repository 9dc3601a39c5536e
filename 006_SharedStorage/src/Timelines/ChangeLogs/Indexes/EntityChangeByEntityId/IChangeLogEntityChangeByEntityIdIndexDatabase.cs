/*
 * Declares storage for an index that looks up entity changes by entity id within a change log.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    public interface IChangeLogEntityChangeByEntityIdIndexDatabase
    {
        /// <summary>
        /// Takes the current index state and the entries to write, and returns the index state
        /// afterwards.
        /// </summary>
        Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogEntityChange[] entries, CancellationToken cancellationToken);
        Task<ChangeLogEntityChange[]> GetAsync(string changeLogKey, IEnumerable<int> entityIds, CancellationToken cancellationToken);
    }
}
