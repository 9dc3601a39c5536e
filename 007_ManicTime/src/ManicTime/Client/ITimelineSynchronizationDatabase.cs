/*
 * Holds the reads shared by local and remote timeline stores: a timeline's synchronization state,
 * and up to maxChangeCount public changes after a given change id.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;

namespace ManicTime.Client
{
	public interface ITimelineSynchronizationDatabase
	{
		Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken);
		Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);
	}
}
