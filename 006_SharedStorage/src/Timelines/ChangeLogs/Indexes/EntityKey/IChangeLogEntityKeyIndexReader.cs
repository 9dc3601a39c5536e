/*
 * Looks up the entity-key index by the raw key object instead of by a key hash.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    public interface IChangeLogEntityKeyIndexReader
    {
        Task<EntityKeyViewItem> GetAsync(string changeLogKey, string entityType, object key, CancellationToken cancellationToken);
    }
}
