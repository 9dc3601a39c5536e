/*
 * Declares storage for per-entity reference counts in a change log, updated in one call by
 * deleting ids, changing counts and inserting new items.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
    public interface IChangeLogEntityReferenceCountIndexDatabase
    {
        Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, int[] deletes, EntityReferenceCountItem[] updates, EntityReferenceCountItem[] inserts, CancellationToken cancellationToken);
        Task<int[]> GetEntityReferenceCountAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken);
    }
}
