/*
 * Picks a maximum change id from a batch of changes and reports through stop whether to stop.
 */
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Synchronization
{
	public interface ITimelineSynchronizerMaxChangeIdFilterProvider
	{
		RandomSequence GetMaxChangeId(Change[] changes, out bool stop);
	}
}
