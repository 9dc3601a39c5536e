using System;
using System.Data;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Components.Synchronization.ConflictActions
{
    /// <summary>
    /// Sets up the synchronization of one timeline and decides what a failed pass comes to. This
    /// device's timelines are the source of their server copies: one the server lacks is created
    /// there, and the server's copy of one deleted here is deleted. The server's timelines of
    /// other homes become local replicas, and a replica whose server timeline is gone is deleted.
    /// </summary>
    public class TimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
    {
        /// <summary>
        /// How often one synchronization starts over after a conflict.
        /// </summary>
        private const int MaxConflicts = 3;

        private readonly string _timelineKey;
        private readonly string _deviceEnvironmentId;
        private int _conflictCount;

        public TimelineSynchronizationStateHandler(string timelineKey, string deviceEnvironmentId)
        {
            _timelineKey = timelineKey;
            _deviceEnvironmentId = deviceEnvironmentId;
        }

        public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, Func<bool> continueSync, CancellationToken cancellationToken)
        {
            var localState = await local.GetTimelineStateAsync(_timelineKey, cancellationToken).ConfigureAwait(false);
            var remoteState = await remote.GetTimelineStateAsync(_timelineKey, cancellationToken).ConfigureAwait(false);
            if (!continueSync())
                return null;

            if (remoteState?.UpdateProtocol == TimelineUpdateProtocol.Activities)
            {
                if (GetLegacyServerTimelineAction(remoteState) == LegacyServerTimelineAction.None)
                    return null;
                await remote.DeleteTimelineAsync(_timelineKey, cancellationToken).ConfigureAwait(false);
                remoteState = null;
            }

            if (localState == null && remoteState == null)
                return null;
            if (localState == null)
            {
                if (IsHomedOnThisDevice(remoteState))
                {
                    await remote.DeleteTimelineAsync(_timelineKey, cancellationToken).ConfigureAwait(false);
                    return null;
                }
                localState = await local.CreateTimelineReplicaAsync(_timelineKey, remoteState.TimelineName, remoteState.SchemaType, remoteState.HomeEnvironment, null, cancellationToken).ConfigureAwait(false);
            }
            else if (remoteState == null)
            {
                if (!IsHomedOnThisDevice(localState))
                {
                    if (!localState.IsMaster)
                        await local.DeleteTimelineAsync(_timelineKey, "Deleted on the server.", cancellationToken).ConfigureAwait(false);
                    return null;
                }
                remoteState = await remote.CreateTimelineMasterAsync(_timelineKey, localState.TimelineName, localState.SchemaType, false, false, cancellationToken).ConfigureAwait(false);
            }
            return new TimelineSynchronizationStates(localState, remoteState);
        }

        /// <summary>
        /// True when the synchronization starts over: after a merge, the next pass takes the
        /// server's new changes first and rebases the private changes onto them; after a
        /// republish, the server's copy starts over from this device's timeline.
        /// </summary>
        public async Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken)
        {
            var conflictAction = GetConflictAction(exception, states);
            if (conflictAction == null || ++_conflictCount > MaxConflicts)
                return false;
            if (conflictAction == SynchronizationConflictAction.Republish)
                await remote.CreateTimelineMasterAsync(_timelineKey, states.Local.TimelineName, states.Local.SchemaType, false, true, cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// A side that moved on since it was read (the server refuses changes sent after a change
        /// that is no longer its last, or the local public log changed) is merged. A server copy of
        /// this device's timeline that parted from it (another history, another home, or changes
        /// this device's master does not have) is republished. Anything else is no conflict.
        /// </summary>
        private SynchronizationConflictAction? GetConflictAction(Exception exception, TimelineSynchronizationStates states)
        {
            if (exception is HttpStatusCodeException { StatusCode: HttpStatusCode.Conflict } || exception is DBConcurrencyException)
                return SynchronizationConflictAction.Merge;
            if ((exception is TimelineSynchronizationException || exception is InvalidRemoteTimelineEnvironmentException) && states.Local != null && IsHomedOnThisDevice(states.Local))
                return SynchronizationConflictAction.Republish;
            return null;
        }

        /// <summary>
        /// A legacy server copy of this device's timeline is deleted so that the timeline is
        /// published again; other legacy timelines are left alone.
        /// </summary>
        private LegacyServerTimelineAction GetLegacyServerTimelineAction(TimelineSynchronizationState remoteState)
        {
            return IsHomedOnThisDevice(remoteState) ? LegacyServerTimelineAction.Delete : LegacyServerTimelineAction.None;
        }

        private bool IsHomedOnThisDevice(TimelineSynchronizationState state)
        {
            return state.HomeEnvironment.EnvironmentId == _deviceEnvironmentId;
        }
    }
}
