using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Timeline operations with business rules on top of ITimelineDatabase and caching.
    /// </summary>
    public interface ITimelineService
    {
        // Timeline CRUD

        Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken);

        /// <summary>
        /// Creates new timeline from existing one using reference (linked) change logs.
        /// Object properties (like SingleInstanceKey) are not copied unless explicitly marked in 'properties' array.
        /// </summary>
        /// <param name="sourceTimeline">Timeline to create as a copy of.</param>
        /// <param name="timelineKey">Key of the new timeline to be created.</param>
        /// <param name="homeEnvironment">Home environment of new timeline.</param>
        /// <param name="properties">Which properties from original timeline should be copied, like SingleInstanceKey, Name, Description...</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Newly created timeline.</returns>
        Task<Timeline> CopyTimelineAsync(Timeline sourceTimeline, string timelineKey, SystemEnvironment homeEnvironment, TimelineProperty[] properties, CancellationToken cancellationToken);

        /// <summary>
        /// The timestamp must match the stored timeline for the conversion to apply.
        /// </summary>
        Task<Timeline> ChangeTimelineToMasterAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken);

        /// <summary>
        /// Converts master timeline into replica.
        /// Requires timestamp, so caller will now which timestamp is used at the moment of conversion
        /// so it can filter out change logs that happen-after this timestamp.
        /// Important e.g. to calculate "TreatPrivateAsPublic" correctly.
        /// </summary>
        Task<Timeline> ChangeTimelineToReplicaAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken);

        /// <summary>
        /// The reason and environment are written to timeline history.
        /// </summary>
        Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken);

        // Timeline changes

        Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, SystemEnvironment environment, bool isSystemEnvironmentHome, CancellationToken cancellationToken);
        /// <summary>
        /// sourceIdMap maps legacy integer ids to source ids for changes from the older protocol.
        /// </summary>
        Task<Timeline> AddLegacyTimelineChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, DeviceUpdateState deviceUpdateState, IDictionary<int, string> sourceIdMap, SystemEnvironment environment, CancellationToken cancellationToken);
        /// <summary>
        /// The public change log lock key must match the one held on the timeline, otherwise import
        /// is refused.
        /// </summary>
        Task<Timeline> ImportPublicChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates, string publicChangeLogLockKey, CancellationToken cancellationToken);

        // Private change log rebase

        /// <summary>
        /// For diagnostic purposes. Private changes can be reordered without any consequences, since they don't go to public change log.
        /// However, due to the way they get reordered after public changes have to be applied, there could be many single backward-forward
        /// jumps when there's many changes to be applied. Total counting these jumps is used to recommend when the private chang elog
        /// should be rebased. Not all jumps are bad, though - they don't count when they jump over something that belongs to another changelog -
        /// because that jump is justified and had nothing to do with the need of reordering.
        /// These recommendations are not persisted in any way and are only kept in current application instance memory.
        /// When they reach a certain threshold, 'IsPrivateChangeLogRebaseRecommendedAsync' would start returning true.
        /// It's up for a client to decide whether applying rebase or ignoring it.
        /// </summary>
        Task<bool> IsPrivateChangeLogRebaseRecommendedAsync(Timeline timeline, CancellationToken cancellationToken);
        
        /// <summary>
        /// Rebases change log by reordering it according to new timestamps of newly imported public changes.
        /// Note that this only reorders private (local) changes. Fixing conflicts merging them with public changes
        /// is done on the client-side periodically.
        /// </summary>
        Task<Timeline> RebasePrivateChangeLogAsync(Timeline timeline, CancellationToken cancellationToken);

        // Changes reader (involves caching)

        /// <remarks>
        /// This method is not agnostic to timeline.IsMaster property!
        /// If master timeline, this method returns both private and public changes.
        /// If replica timeline, this method only returns public changes.
        /// Use GetNewChangesAsync, if want to get both.
        /// </remarks>
        Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);
        
        /// <remarks>
        /// This method is agnostic to timeline.IsMaster property.
        /// It will always return all changes.
        /// </remarks>
        Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);

        /// <summary>
        /// Lets a client check whether its last known change id is still part of the timeline
        /// before asking for newer changes.
        /// </summary>
        Task<bool> TimelineContainsChangeAsync(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken);

        /// <summary>
        /// Searches all changelogs for entities with given sourceIds. At the moment only entities identified by Guid can be searched.
        /// </summary>
        Task<Dictionary<string, Change>> GetChangesBySourceIdsAsync(string timelineKey, string entityType, IEnumerable<string> sourceIds, CancellationToken cancellationToken);

        // Subscriptions

        /// <summary>
        /// Returns array of all subscription for given subscription name.
        /// </summary>
        Task<TimelineSubscription[]> GetSubscriptionsAsync(string subscriptionName, CancellationToken cancellationToken);
        /// <summary>
        /// Returns the subscription of this name for the given publish key.
        /// </summary>
        Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken);
        /// <summary>
        /// The service generates the subscription key itself, unlike the database call, which takes
        /// one.
        /// </summary>
        Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken);
        /// <summary>
        /// Returns the new timestamp; pass it to the next update or delete.
        /// </summary>
        Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken);
        Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken);

        /// <summary>
        /// Only releases the lock when publicChangeLogLockKey matches the current holder.
        /// </summary>
        Task<Timeline> UnlockPublicChangeLogIfLocked(string timelineKey, string publicChangeLogLockKey, CancellationToken cancellationToken);
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken);
        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);
        Task<string[]> GetTimelineKeysAsync(CancellationToken cancellationToken);

        // == EXTENDED API ==

        Task<Timeline> DeleteUnusedChangeLogsAsync(Timeline timeline, CancellationToken cancellationToken);

        /// <summary>
        /// Null when no entity with this key exists in the timeline.
        /// </summary>
        Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, object entityKey, CancellationToken cancellationToken);

        /// <summary>
        /// Gets last change to entity by entity key (merged change). Optimized as much as possible.
        /// </summary>
        Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, string entityType, object entityKey, CancellationToken cancellationToken);

        // Direct changes API

        /// <summary>
        /// Gets changes by change id.
        /// </summary>
        /// <exception cref="TimelineChangeNotFoundException"></exception>
        Task<TimelineChanges> GetChangesAsync(string timelineKey, IEnumerable<RandomSequence> changeIds, CancellationToken cancellationToken);
        
        /// <summary>
        /// Gets bunch of changes identified by timeline key, from and to sequence numbers. Use this to fetch process sequentially through the whole timeline.
        /// </summary>
        /// <exception cref="TimelineChangeNotFoundException"></exception>
        Task<TimelineChanges> GetChangesAsync(string timelineKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken);

        /// <summary>
        /// Result maps each requested entity id to its source id.
        /// </summary>
        Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType, int[] entityIds, CancellationToken cancellationToken);

        /// <summary>
        /// With checkMaxTimelineEnvironments true, the limit on environments per timeline is
        /// enforced.
        /// </summary>
        Task<Timeline> SetHomeEnvironmentAsync(Timeline timeline, string homeEnvironmentId, bool checkMaxTimelineEnvironments, CancellationToken cancellationToken);

        Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(CancellationToken cancellationToken);
        Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates, CancellationToken cancellationToken);

        /// <summary>
        /// Removes environments and change logs older than the given ages and trims history to
        /// maxTimelineHistoryKeepCount entries.
        /// </summary>
        Task CollectGarbageAsync(TimeSpan maxTimelineEnvironmentAge, TimeSpan maxChangeLogAge, int maxTimelineHistoryKeepCount, CancellationToken cancellationToken);
    }
}
