using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Raw persistence for timelines, change logs, subscriptions and history; no change merging
    /// happens at this level.
    /// </summary>
    public interface ITimelineDatabase
    {
        // BASIC STORAGE API (no business logic for change merging)

        Task<string> GetServerInfoAsync(CancellationToken cancellationToken);

        // TIMELINES

        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken);
        Task<RandomSequence> GetTimelineTimestampAsync(string timelineKey, CancellationToken cancellationToken);
        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);
        Task<string[]> GetTimelineKeysAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Takes both the current and updated timeline so the store can detect a concurrent write,
        /// and saves changes, source map entries and the history entry together.
        /// </summary>
        Task<Timeline> SaveTimelineAsync(Timeline currentTimeline, Timeline updatedTimeline, IDictionary<string, Change[]> changesToAddByChangeLogKey, EntitySourceMapEntry[] entitySourceMapCreates, EntitySourceMapEntry[] entitySourceMapUpdates, TimelineHistoryEntry timelineHistoryEntry, CancellationToken cancellationToken);

        /// <summary>
        /// Creates new timeline that shares all the change logs with existing timeline.
        /// Note that some change logs are read-only as far as new timeline is concerned.
        /// This method does not modify change logs of existing timeline.
        /// </summary>
        Task<Timeline> CreateTimelineFromExistingChangeLogsAsync(Timeline timeline, TimelineHistoryEntry timelineHistoryEntry, Dictionary<string, string> sourceChangeLogKeys, CancellationToken cancellationToken);

        /// <summary>
        /// The timestamp guards against deleting a timeline that was changed since it was read.
        /// </summary>
        Task DeleteTimelineAsync(string timelineKey, RandomSequence timestamp, TimelineHistoryEntry timelineHistoryEntry, CancellationToken cancellationToken);

        // CHANGELOGS

        Task<string[]> GetChangeLogKeysAsync(CancellationToken cancellationToken);
        Task<ChangeLog> GetChangeLogAsync(string changeLogKey, CancellationToken cancellationToken);
        /// <summary>
        /// Returns at most maxChangeCount changes between the two sequence numbers, so large ranges
        /// are read in pages.
        /// </summary>
        Task<Change[]> GetChangesAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken);
        Task<Change[]> GetChangesAsync(string changeLogKey, IEnumerable<int> sequences, CancellationToken cancellationToken);
        /// <summary>
        /// Result is keyed by entity source id.
        /// </summary>
        Task<Dictionary<string, Change>> GetChangesAsync(Timeline timeline, byte entityTypeId, IEnumerable<string> entitySourceIds, CancellationToken cancellationToken);
        Task<RandomSequence[]> GetChangeIdsAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken);
        Task<RandomSequence[]> GetChangeIdsAsync(string changeLogKey, IEnumerable<int> sequences, CancellationToken cancellationToken);
        Task<ChangeLog> SaveChangeLogAsync(ChangeLog changeLog, Change[] changesToAdd, CancellationToken cancellationToken);
        /// <summary>
        /// The timestamp must match the stored change log for the delete to apply.
        /// </summary>
        Task DeleteChangeLogAsync(string changeLogKey, RandomSequence timestamp, CancellationToken cancellationToken);

        // SUBSCRIPTIONS

        Task<TimelineSubscription[]> GetSubscriptionsAsync(CancellationToken cancellationToken);
        Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken);
        Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionKey, string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken);
        /// <summary>
        /// Returns the new timestamp; pass it to the next update or delete of the same
        /// subscription.
        /// </summary>
        Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken);
        Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken);

        // DIAGNOSTICS

        Task DeleteOldTimelineHistoryEntriesAsync(int maxKeepCount, CancellationToken cancellationToken);
        Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(CancellationToken cancellationToken);

        // EXTENDED API (little bit of business logic)

        /// <summary>
        /// Gets entity source ids based on entity type and entity id. If changeLogKey is present then source ids are
        /// taken from the corresponding changelog. Otherwise they are taken from all changelogs if exactly one entity
        /// with given type and id exists in all changelogs, else the operation fails with AmbiguousResultsException. 
        /// </summary>
        Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string changeLogKey, string entityType, int[] entityIds, CancellationToken cancellationToken);
    }
}
