using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Locking;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// This device's side of timeline synchronization, on the timeline service: a replica's public
    /// change log holds what the server has, and its private change log the changes made here that
    /// the server has not taken yet; a master's changes are all public. Writes are made under the
    /// timeline's lock, and only while the public change log ends at the change the caller saw.
    /// </summary>
    public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase
    {
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(5);

        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public LocalTimelineSynchronizationDatabase(ITimelineService timelineService, TimelineLockService timelineLockService, IDeviceInfoReader deviceInfoReader)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
        }

        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            return timeline == null ? null : CreateTimelineSynchronizationState(timeline);
        }

        /// <summary>
        /// Null when the public change log does not hold afterChangeId.
        /// </summary>
        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            TimelineChanges timelineChanges;
            try
            {
                timelineChanges = await _timelineService.GetNewPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
            }
            catch (DBConcurrencyException)
            {
                return null;
            }
            return new TimelineSynchroniationChanges(CreateTimelineSynchronizationState(timelineChanges.Timeline), timelineChanges.Changes);
        }

        public async Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, SystemEnvironment homeEnvironment, int? lastMasterChangeSequence, CancellationToken cancellationToken)
        {
            var schema = ChangeLogSchemas.All.FirstOrDefault(s => s.Type.Name == schemaType.Name)
                         ?? throw new InvalidOperationException("Unknown timeline schema '" + schemaType.Name + "'.");
            var properties = lastMasterChangeSequence == null ? null : new[] { LastMasterChangeSequenceHelper.CreateProperty(lastMasterChangeSequence.Value) };
            var environment = await GetEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            var timeline = await _timelineService.CreateTimelineAsync(CreateTimeline.Replica(timelineKey, homeEnvironment, 0, name, schema, properties, environment), cancellationToken).ConfigureAwait(false);
            return CreateTimelineSynchronizationState(timeline);
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
        {
            var environment = await GetEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            using (await _timelineLockService.LockTimelineForUpdateAsync(timelineKey, LockTimeout, cancellationToken).ConfigureAwait(false))
            {
                await _timelineService.DeleteTimelineAsync(timelineKey, reason, environment, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Private changes that branched from an earlier public change are first rebased onto the
        /// end of the public change log (merged with the public changes after their branch), so
        /// that they follow it in sequence.
        /// </summary>
        public async Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (var timelineLock = await LockAsync(timelineKey, expectedLastChangeId, cancellationToken).ConfigureAwait(false))
            {
                if (timelineLock.Timeline.PrivateChangeLog == null)
                    throw new LocalTimelineNotReplicaException("Local timeline must be replica.", timelineKey);

                var timeline = await _timelineService.RebasePrivateChangeLogAsync(timelineLock.Timeline, cancellationToken).ConfigureAwait(false);
                var privateChanges = timeline.PrivateChangeLog.CommitedRange;
                return privateChanges == null
                    ? new Change[0]
                    : (await _timelineService.GetChangesAsync(timelineKey, privateChanges.From.Sequence, privateChanges.To.Sequence, maxChangeCount, cancellationToken).ConfigureAwait(false)).Changes;
            }
        }

        /// <summary>
        /// The changes become public; those that were this device's private changes leave the
        /// private change log.
        /// </summary>
        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes, int? lastMasterChangeSequence, CancellationToken cancellationToken)
        {
            using (var timelineLock = await LockAsync(timelineKey, expectedLastChangeId, cancellationToken).ConfigureAwait(false))
            {
                var propertyUpdates = TimelinePropertyUpdates.Empty.UpdateLastMasterChangeSequence(lastMasterChangeSequence);
                var timeline = await _timelineService.ImportPublicChangesAsync(timelineLock.Timeline, changes, propertyUpdates, null, cancellationToken).ConfigureAwait(false);
                return CreateTimelineSynchronizationState(timeline);
            }
        }

        public async Task UpdateLastMasterChangeSequenceAsync(string timelineKey, int? lastMasterChangeSequence, CancellationToken cancellationToken)
        {
            using (var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, LockTimeout, cancellationToken).ConfigureAwait(false))
            {
                await _timelineService.SetPropertyUpdatesAsync(timelineLock.Timeline, TimelinePropertyUpdates.Empty.UpdateLastMasterChangeSequence(lastMasterChangeSequence), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Locks the timeline and checks that its public change log still ends at the change the
        /// caller saw last.
        /// </summary>
        private async Task<SingleTimelineLock> LockAsync(string timelineKey, RandomSequence expectedLastChangeId, CancellationToken cancellationToken)
        {
            var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, LockTimeout, cancellationToken).ConfigureAwait(false);
            if (!Equals(timelineLock.Timeline.PublicChangeLog.CommitedRange?.To, expectedLastChangeId))
            {
                timelineLock.Dispose();
                throw new DBConcurrencyException("Public change log of timeline '" + timelineKey + "' does not end at '" + expectedLastChangeId?.Format() + "'.");
            }
            return timelineLock;
        }

        private async Task<SystemEnvironment> GetEnvironmentAsync(CancellationToken cancellationToken)
        {
            return SystemEnvironment.CreateCurrent(SystemInfo.Current, await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// The private changes are counted from the private change log's range, whose sequences
        /// follow each other.
        /// </summary>
        private static TimelineSynchronizationState CreateTimelineSynchronizationState(Timeline timeline)
        {
            var privateChanges = timeline.PrivateChangeLog?.CommitedRange;
            return new TimelineSynchronizationState(
                timeline.TimelineKey,
                timeline.Name,
                new SystemEnvironment { EnvironmentId = timeline.EnvironmentId },
                timeline.Schema.Type,
                timeline.PublicChangeLog.CommitedRange?.To,
                privateChanges == null ? 0 : privateChanges.To.Sequence - privateChanges.From.Sequence + 1,
                timeline.PublicChangeLog.LastGarbageCollectedChangeId,
                timeline.PrivateChangeLog == null,
                timeline.UpdateProtocol);
        }
    }
}
