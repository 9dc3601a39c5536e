/*
 * Declares storage for an index that finds an entity by its type and key hash within a change log.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    public interface IChangeLogEntityKeyIndexDatabase
    {
        Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, EntityKeyItem[] deletes, EntityKeyItem[] inserts, CancellationToken cancellationToken);
        /// <summary>
        /// Removes items up to toChangeSequence and returns the resulting index state.
        /// </summary>
        Task<ChangeLogIndex> DeleteItemsAsync(ChangeLogIndex index, int toChangeSequence, CancellationToken cancellationToken);
        Task<EntityKeyViewItem> GetAsync(string changeLogKey, string entityType, string keyHash, CancellationToken cancellationToken);
    }
}
