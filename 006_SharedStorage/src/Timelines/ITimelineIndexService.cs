using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Builds and serves change log indexes held in an in-memory queue.
    /// </summary>
    public interface ITimelineIndexService
    {
        /// <summary>
        /// maxSequence null means the index should cover the whole change log.
        /// </summary>
        bool ShouldUpdateIndex(ChangeLogIndex index, ChangeLog changeLog, int? maxSequence);

        /// <summary>
        /// Callers should prefer this over GetIndexAsync after restart, since the queue starts
        /// empty.
        /// </summary>
        Task<ChangeLogIndex> UpdateIndexAsync(string indexName, ChangeLogIndex index, string changeLogKey, ChangeLog changeLog, ChangeLogSchema schema, int? maxSequence, CancellationToken cancellationToken);

        /// <summary>
        /// Just returns the index from the queue. The queue is empty upon service restart, so consider calling UpdateIndexAsync() instead to ensure index is already updated.
        /// </summary>
        Task<ChangeLogIndex> GetIndexAsync(string changeLogKey, string indexName, CancellationToken cancellationToken);

        /// <summary>
        /// Drops indexes whose change logs no longer exist.
        /// </summary>
        Task CollectIndexGarbageAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Waits until the index is updated to the latest change or timeout is triggered. Internally consults database timestamp to wait for events.
        /// </summary>
        Task<ChangeLogIndex> WaitForChangeLogIndexAsync(string changeLogKey, string indexName, int minChangeSequence, TimeSpan waitTimeout, CancellationToken cancellationToken);

        /// <summary>
        /// Stops background index work; call it on shutdown.
        /// </summary>
        Task StopIndexingAsync();
    }
}
