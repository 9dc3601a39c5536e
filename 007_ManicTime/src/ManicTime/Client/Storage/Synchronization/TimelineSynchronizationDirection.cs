/*
 * Chooses whether timeline synchronization runs both ways or only from local to remote.
 */
using Shared.Storage;

namespace ManicTime.Client.Storage.Synchronization
{
	public enum TimelineSynchronizationDirection
	{
		Both,
		LocalToRemote,
	}
}
