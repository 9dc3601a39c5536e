/*
 * Brings one timeline's local and remote change logs into agreement, batch by batch, in the given
 * direction. SynchronizeAsync gets both sides' states from the state handler and runs
 * DoSynchronizeAsync. On failure it asks the handler whether the error was handled: if so it
 * fetches fresh states and tries again, otherwise it logs the timeline and rethrows. Each pass of
 * DoSynchronizeAsync does one of three things. When the last public change ids match, it publishes
 * local private changes. Otherwise it pulls newer remote public changes into local, or pushes
 * newer local public changes to remote, and then replaces the states with what the databases
 * return. A remote lock key created for full batches is reused for the rest of the call and
 * released in a finally block.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
    public class TimelineSynchronizationService
    {
        public async Task SynchronizeAsync(
            IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            ITimelineSynchronizationStateHandler stateHandler,
            TimelineSynchronizationDirection synchronizationDirection,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            Func<bool> continueSync,
            Action<int> progress,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(TimelineSynchronizationService)}.Synchronize"))
            {
                // Every attempt starts from freshly initialized states. A handled exception leads
                // back here, so retries are limited only by how often the handler returns true.
                while (true)
                {
                    var timelineStates = await stateHandler.InitializeStatesAsync(local, remote, continueSync, cancellationToken).ConfigureAwait(false);
                    // A null result from the handler ends synchronization quietly, without an
                    // exception.
                    if (timelineStates == null)
                        return;

                    // Local may be null here; DoSynchronizeAsync turns that into
                    // LocalTimelineNotFoundException, which then reaches the handler.
                    Profiler.Info("Timeline", timelineStates.Local?.SchemaType.Name);
                    try
                    {
                        await DoSynchronizeAsync(
                            remote,
                            local,
                            timelineStates,
                            synchronizationDirection,
                            maxBatchSize,
                            enableRemoteLocking,
                            maxChangeIdFilterProvider,
                            continueSync,
                            progress,
                            cancellationToken).ConfigureAwait(false);
                        return;
                    }
                    catch (Exception e)
                    {
                        // handled starts false so that if the handler itself throws, the finally
                        // block still logs the timeline details.
                        var handled = false;
                        try
                        {
                            try
                            {
                                handled = await stateHandler.HandleSynchronizationExceptionAsync(e, local, remote, timelineStates, cancellationToken).ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                                // When the handler throws, the original synchronization error is
                                // logged and the handler's own exception propagates.
                                ApplicationLog.WriteError(e);
                                throw;
                            }

                            // This throw sits inside the outer catch, so it rethrows the original
                            // synchronization exception e.
                            if (!handled)
                                throw;
                        }
                        finally
                        {
                            // Runs on both rethrow paths. The null-conditional accesses keep the
                            // message buildable when the local state is missing.
                            if (!handled)
                            {
                                ApplicationLog.WriteError(
                                    "Error synchronizing timeline." + Environment.NewLine +
                                    "Timeline: " + timelineStates.Local?.SchemaType.Name + " '" + timelineStates.Local?.TimelineKey + "'." + Environment.NewLine +
                                    "Device: " + timelineStates.Local?.HomeEnvironment.EnvironmentId + " '" + timelineStates.Local?.HomeEnvironment.DeviceName + "'.'");
                            }
                        }
                    }
                }
            }
        }

        private async Task DoSynchronizeAsync(
            IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            TimelineSynchronizationStates states,
            TimelineSynchronizationDirection synchronizationDirection,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            Func<bool> continueSync,
            Action<int> progress,
            CancellationToken cancellationToken)
        {
            // Stays null until a full batch is sent with locking enabled. After that, the same key
            // goes with every later remote write in this call and is released in the finally
            // block.
            var remoteLockKey = (string) null;
            try
            {
                // Starting at null means the first progress value is always reported; after that,
                // progress is reported only when the value changes.
                var currentProgress = (int?) null;
                while (true)
                {
                    // Checked before every batch, so a stop request ends the loop between batches.
                    // The finally block still releases any lock.
                    if (!continueSync())
                        return;

                    // These checks repeat on every pass because the states are replaced after each
                    // batch. They require a local timeline, a local replica unless the direction
                    // is LocalToRemote, a remote timeline that does not use the Activities
                    // protocol, and the same home environment on both sides.
                    if (states.Local == null)
                        throw new LocalTimelineNotFoundException();

                    if (states.Local.IsMaster && synchronizationDirection != TimelineSynchronizationDirection.LocalToRemote)
                        throw new LocalTimelineNotReplicaException("Local timeline must be replica.", states.Local.TimelineKey);

                    if (states.Remote == null)
                        throw new RemoteTimelineNotFoundException();

                    if (states.Remote.UpdateProtocol == TimelineUpdateProtocol.Activities)
                        throw new InvalidOperationException("Remote timeline protocol must be Changes.");

                    if (states.Remote.HomeEnvironment.EnvironmentId != states.Local.HomeEnvironment.EnvironmentId)
                        throw new InvalidRemoteTimelineEnvironmentException(states.Local.TimelineKey, states.Local.HomeEnvironment.EnvironmentId, states.Remote.HomeEnvironment.EnvironmentId);

                    using (Profiler.Task($"{nameof(TimelineSynchronizationService)}.DoSynchronize.Loop", states.Local.TimelineKey))
                    {
                        var progressValue = states.GetProgress(synchronizationDirection);
                        if (progressValue != currentProgress)
                        {
                            progress(progressValue);
                            currentProgress = progressValue;
                        }

                        // Static Equals also treats two null ids as equal, which covers two
                        // timelines with no public changes yet.
                        if (Equals(states.Local.LastPublicChangeId, states.Remote.LastPublicChangeId))
                        {
                            // With nothing private pending, or when only pushing local to remote,
                            // matching ids mean there is nothing to do.
                            if (states.Local.PrivateChangeCount == 0 || synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
                                // Synchronization is up to date.
                                break;

                            // Prepare private local changes for synchronization.
                            var localPrivateChanges = await local.PrepareAndGetPrivateChangesAsync(
                                states.Local.TimelineKey,
                                states.Local.LastPublicChangeId,
                                maxBatchSize,
                                cancellationToken).ConfigureAwait(false);

                            // The filter provider may cap the batch at a change id and ask to stop
                            // after it. A null cap empties the batch; a cap below the last change
                            // keeps only the prefix up to it. Example: sequences 5, 6, 7, 8 with a
                            // cap at 6 leave 5 and 6.
                            var stop = false;
                            if (maxChangeIdFilterProvider != null && localPrivateChanges.Any())
                            {
                                var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(localPrivateChanges, out stop);
                                if (maxChangeId == null)

                                    localPrivateChanges = Array.Empty<Change>();
                                else if (!maxChangeId.Equals(localPrivateChanges.Last().ChangeId))

                                    localPrivateChanges = localPrivateChanges.TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence).ToArray();
                            }

                            if (localPrivateChanges.Length == 0)
                                // Filtered out all local private changes.
                                break;

                            // Only a batch exactly maxBatchSize long creates a lock key. A shorter
                            // batch sends a key only if an earlier full batch already created one.
                            if (enableRemoteLocking && localPrivateChanges.Length == maxBatchSize)

                                remoteLockKey ??= Guid.NewGuid().ToString();

                            // Add it before local.
                            var newRemoteState = await remote.AddPublicChangesAsync(
                                states.Local.TimelineKey,
                                states.Local.SchemaType,
                                states.Remote.HomeEnvironment.EnvironmentId,
                                states.Remote.LastPublicChangeId,
                                localPrivateChanges,
                                remoteLockKey,
                                cancellationToken).ConfigureAwait(false);

                            // Local marks the changes as public only after remote has accepted
                            // them, and it records remote's new last sequence.
                            var newLocalState = await local.AddPublicChangesAsync(
                                states.Local.TimelineKey,
                                states.Local.LastPublicChangeId,
                                localPrivateChanges,
                                newRemoteState.LastPublicChangeId?.Sequence,
                                cancellationToken).ConfigureAwait(false);

                            // The states returned by both sides replace the old ones. A stop
                            // request from the filter ends the loop only after this batch is
                            // stored on both sides.
                            states = new TimelineSynchronizationStates(newLocalState, newRemoteState);
                            if (stop)
                                break;
                        }
                        else
                        {
                            // Differ.

                            if (states.Remote.LastPublicChangeId != null)
                            {
                                // Remote is ahead when local has no public change yet or has a
                                // lower sequence. Example: local at 10 and remote at 15 means
                                // pulling the changes after 10.
                                if (states.Local.LastPublicChangeId == null || states.Local.LastPublicChangeId.Sequence < states.Remote.LastPublicChangeId.Sequence)
                                {
                                    // There are new public changes on remote. Get them.

                                    if (synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
                                        throw new TimelineSynchronizationException("Remote timeline contains more public changes than local.");

                                    // Local's last public id must still exist on remote, meaning
                                    // remote's garbage-collected id is not past it; otherwise the
                                    // changes local needs can no longer be read.
                                    if (!IsGarbageCollectedChangeIdValid(states.Local.LastPublicChangeId, states.Remote.LastGarbageCollectedChangeId))
                                        throw new TimelineSynchronizationException("Remote last garbage collected change ID has moved beyond last local public change ID.");

                                    var publicChanges = await remote.GetNewPublicChangesAsync(
                                        states.Local.TimelineKey, // This appearantly saves remote some trouble with finding the right database to use...
                                        states.Local.LastPublicChangeId,
                                        maxBatchSize,
                                        cancellationToken).ConfigureAwait(false);

                                    // Null means remote could not find local's last public id in
                                    // its public changes.
                                    if (publicChanges == null)
                                        throw new TimelineSynchronizationException("Local last public change ID not present in remote public changes.");

                                    // The remote state comes back with the changes and becomes the
                                    // new remote state.
                                    var newRemoteStates = publicChanges.TimelineSynchronizationState;

                                    if (!IsGarbageCollectedChangeIdValid(states.Local.LastPublicChangeId, states.Remote.LastGarbageCollectedChangeId))
                                        throw new TimelineSynchronizationException("Remote last garbage collected change ID has moved beyond last local public change ID.");

                                    // Add them to local.
                                    var newLocalState = await local.AddPublicChangesAsync(
                                        states.Local.TimelineKey,
                                        states.Local.LastPublicChangeId,
                                        publicChanges.Changes,
                                        newRemoteStates.LastPublicChangeId?.Sequence,
                                        cancellationToken).ConfigureAwait(false);

                                    // Continuing re-runs the checks with the new states, so
                                    // pulling repeats batch by batch until the ids match or
                                    // another branch applies.
                                    states = new TimelineSynchronizationStates(newLocalState, newRemoteStates);
                                    continue;
                                }
                            }

                            // Reached when remote has no public change or is not ahead of local.
                            if (states.Local.LastPublicChangeId != null)
                            {
                                // Local is ahead when remote has no public change or has a lower
                                // sequence.
                                if (states.Remote.LastPublicChangeId == null || states.Remote.LastPublicChangeId.Sequence < states.Local.LastPublicChangeId.Sequence)
                                {
                                    // There are new local changes. Send them.
                                    if (!IsGarbageCollectedChangeIdValid(states.Remote.LastPublicChangeId, states.Local.LastGarbageCollectedChangeId))
                                        throw new TimelineSynchronizationException("Local last garbage collected change ID has moved beyond last remote public change ID.");

                                    // First get public local changes newer than remote's last change
                                    var publicChanges = await local.GetNewPublicChangesAsync(
                                        states.Remote.TimelineKey, // This appearantly saves remote some trouble with finding the right database to use...
                                        states.Remote.LastPublicChangeId,
                                        maxBatchSize,
                                        cancellationToken).ConfigureAwait(false);

                                    // Null means local could not find remote's last public id in
                                    // its public changes.
                                    if (publicChanges == null)
                                        throw new TimelineSynchronizationException("Remote last change ID not present in local public changes.");

                                    var localPublicChanges = publicChanges.Changes;

                                    var stop = false;
                                    // Same cap-and-stop filtering as for private changes, applied
                                    // here to local public changes.
                                    if (maxChangeIdFilterProvider != null && localPublicChanges.Any())
                                    {
                                        var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(localPublicChanges, out stop);
                                        if (maxChangeId == null)
                                            localPublicChanges = Array.Empty<Change>();
                                        else if (!maxChangeId.Equals(localPublicChanges.Last().ChangeId))
                                            localPublicChanges = localPublicChanges.TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence).ToArray();
                                    }

                                    if (localPublicChanges.Length == 0)
                                        // Filtered out all local public changes.
                                        break;

                                    // Despite its name, this state comes from the local read. At
                                    // the end of the batch it takes the first position in the new
                                    // states, the position local states take at the other
                                    // constructor calls.
                                    var newRemoteState = publicChanges.TimelineSynchronizationState;

                                    if (!IsGarbageCollectedChangeIdValid(states.Remote.LastPublicChangeId, states.Local.LastGarbageCollectedChangeId))
                                        throw new TimelineSynchronizationException("Local last garbage collected change ID has moved beyond last remote public change ID.");

                                    // Same rule as for private changes: only a full batch creates
                                    // a lock key.
                                    if (enableRemoteLocking && localPublicChanges.Length == maxBatchSize)
                                        remoteLockKey ??= Guid.NewGuid().ToString();

                                    // Add it to remote.
                                    var newLocalRemoteState = await remote.AddPublicChangesAsync(
                                        states.Local.TimelineKey,
                                        states.Local.SchemaType,
                                        states.Remote.HomeEnvironment.EnvironmentId,
                                        states.Remote.LastPublicChangeId,
                                        localPublicChanges,
                                        remoteLockKey,
                                        cancellationToken).ConfigureAwait(false);

                                    // Local last public must be since remote public changes may not have been garbage collected yet.
                                    await local.UpdateLastMasterChangeSequenceAsync(
                                        states.Local.TimelineKey,
                                        newLocalRemoteState.LastPublicChangeId.Sequence,
                                        cancellationToken).ConfigureAwait(false);

                                    // The remote's reply to the add becomes the remote state; if
                                    // stop was requested, the loop ends after this batch.
                                    states = new TimelineSynchronizationStates(newRemoteState, newLocalRemoteState);
                                    if (stop)
                                        break;

                                    continue;
                                }
                            }

                            // Reached only when the ids differ but their sequences are equal, the
                            // one case that neither branch above takes.
                            throw new TimelineSynchronizationException("Sequences equal, but remote last change ID not present in local public changes.");
                        }
                    }
                }
            }
            finally
            {
                // Uses the latest remote state's key. Wait blocks until the unlock finishes.
                // Errors from the unlock call itself are logged inside UnlockIfLockedAsync, but
                // cancellation can still make Wait throw.
                if (states.Remote?.TimelineKey != null)
                    UnlockIfLockedAsync(remote, states.Remote.TimelineKey, remoteLockKey, cancellationToken).Wait(cancellationToken);
            }
        }

        private async Task UnlockIfLockedAsync(IRemoteTimelineSynchronizationDatabase service, string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            // No key means this call never took a lock.
            if (lockKey == null)
                return;

            try
            {
                await service.UnlockPublicIfLockedAsync(timelineKey, lockKey, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Unlock errors are only logged, so they do not replace the outcome of the
                // synchronization.
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// True when the target has no last change, the source has collected nothing, the collected
        /// id equals the target's last id, or its sequence is lower. Example: with target last at
        /// 20, collected up to 18 passes and collected up to 25 fails.
        /// </summary>
        private bool IsGarbageCollectedChangeIdValid(RandomSequence targetLastChangeId, RandomSequence sourceLastLocalGarbageCollectedChangeId)
        {
            return
                targetLastChangeId == null ||
                sourceLastLocalGarbageCollectedChangeId == null ||
                Equals(sourceLastLocalGarbageCollectedChangeId, targetLastChangeId) ||
                sourceLastLocalGarbageCollectedChangeId.Sequence < targetLastChangeId.Sequence;
        }
    }
}
