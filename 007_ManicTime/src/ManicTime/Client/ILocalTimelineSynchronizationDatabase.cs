/*
 * Declares the local store's side of timeline synchronization. On top of the shared reads, it can
 * create a replica, delete a timeline with a reason, hand out private changes, accept public
 * changes and record the last master change sequence. Every call is asynchronous, cancellable and
 * keyed by timeline.
 */
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client
{
	public interface ILocalTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
	{
		Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, SystemEnvironment homeEnvironment, int? lastMasterChangeSequence, CancellationToken cancellationToken);
		Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken);
		/// <summary>
		/// Returns at most maxChangeCount private changes and takes the caller's expected last
		/// change id with the request.
		/// </summary>
		Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken);
		Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes, int? lastMasterChangeSequence, CancellationToken cancellationToken);
		Task UpdateLastMasterChangeSequenceAsync(string timelineKey, int? lastMasterChangeSequence, CancellationToken cancellationToken);
	}
}
