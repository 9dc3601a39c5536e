/*
 * Declares bookkeeping for change log indexes: listing them all, reading one by change log key and
 * index name, and deleting one under a timestamp.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    public interface IChangeLogIndexDatabase
    {
        Task<ChangeLogIndex[]> GetChangeLogIndexesAsync(CancellationToken cancellationToken);
        Task<ChangeLogIndex> GetChangeLogIndexAsync(string changeLogKey, string indexName, CancellationToken cancellationToken);
        Task DeleteChangeLogIndexAsync(string changeLogKey, string indexName, RandomSequence timestamp, CancellationToken cancellationToken);
    }
}
