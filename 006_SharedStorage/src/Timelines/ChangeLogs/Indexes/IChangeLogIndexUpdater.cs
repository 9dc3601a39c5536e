/*
 * Declares how an index advances: UpdateAsync folds a batch of changes into the given index using
 * the change log schema and returns the new index state, while a separate call only carries over a
 * changed committed-from position.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    public interface IChangeLogIndexUpdater : IChangeLogIndexName
    {
        Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken);

        /// <summary>
        /// Updates index if updatedIndex.CommitedFromSequence != currentIndex.CommitedFromSequence.
        /// </summary>
        Task<ChangeLogIndex> UpdateWithNewCommitedFromAsync(ChangeLogIndex currentIndex, ChangeLogIndex updatedIndex, CancellationToken cancellationToken);
    }
}
