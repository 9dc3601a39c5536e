/*
 * Sets up synchronization states from the local and remote timeline stores, taking a continueSync
 * callback alongside the cancellation token. It also handles exceptions raised during
 * synchronization against those same stores and states, and HandleSynchronizationExceptionAsync
 * reports its outcome as a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Components.Synchronization.ConflictActions;

namespace ManicTime.Client.Storage.Synchronization
{
	public interface ITimelineSynchronizationStateHandler
	{
		Task<TimelineSynchronizationStates> InitializeStatesAsync(
			ILocalTimelineSynchronizationDatabase local,
			IRemoteTimelineSynchronizationDatabase remote,
			Func<bool> continueSync,
			CancellationToken cancellationToken);

		Task<bool> HandleSynchronizationExceptionAsync(
			Exception exception,
			ILocalTimelineSynchronizationDatabase local,
			IRemoteTimelineSynchronizationDatabase remote,
			TimelineSynchronizationStates states,
			CancellationToken cancellationToken);
	}
}
