/*
 * Declares a timeline cache with two parts: timelines that can be read as cached, or refreshed
 * when stale or on demand, and per-timeline change subscriptions identified by Guid, each holding
 * a RandomSequence position after which cached changes are checked and read.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines.Caching
{
    public interface ITimelineCache
    {
        Timeline[] Timelines { get; }
        Timeline Get(string timelineKey);
        /// <summary>
        /// maxAge sets how old the cached timeline list may be before it is refreshed.
        /// </summary>
        Task<Timeline[]> RefreshTimelineListIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken);
        Task<Timeline> RefreshTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Guid CreateChangeSubscription(string timelineKey, RandomSequence position);
        void UpdateChangeSubscription(Guid subscription, RandomSequence position);
        void DeleteChangeSubscription(Guid subscription);
        bool IsChangeCacheValid(string timelineKey, RandomSequence afterChange);
        Change[] GetChanges(string timelineKey, RandomSequence afterChange, int maxChangeCount);
    }
}
