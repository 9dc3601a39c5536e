/*
 * Declares storage for a change index keyed by entity type and id, whose entries carry the
 * entity's base state.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    public interface IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase
    {
        /// <summary>
        /// Returns which of the given ids already have entries in the change log's index.
        /// </summary>
        Task<int[]> GetExistingEntityIdsAsync(string changeLogKey, IEnumerable<int> entityIds, CancellationToken cancellationToken);
        Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogEntityChangeWithBaseState[] updates, ChangeLogEntityChangeWithBaseState[] inserts, CancellationToken cancellationToken);
        /// <summary>
        /// Pages through one entity type, starting at fromEntityId and returning at most maxCount
        /// entries.
        /// </summary>
        Task<ChangeLogEntityChangeWithBaseState[]> GetAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount, CancellationToken cancellationToken);
    }
}
