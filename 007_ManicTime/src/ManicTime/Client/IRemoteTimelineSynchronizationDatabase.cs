/*
 * Declares the server side of timeline synchronization. It reads server state by schema name,
 * creates a master timeline that may be read-only or overwrite an existing one, deletes timelines,
 * adds public changes and releases a public change log lock.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client
{
	public interface IRemoteTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
	{
		Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken);

		Task<TimelineSynchronizationState> CreateTimelineMasterAsync(
			string timelineKey,
			string name,
			ChangeLogSchemaType schemaType,
			bool isReadOnly,
			bool overwriteIfExists,
			CancellationToken cancellationToken);

		Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken);

		/// <summary>
		/// Takes the expected environment id and last change id along with a lock key, which
		/// UnlockPublicIfLockedAsync also takes for the same timeline.
		/// </summary>
		Task<TimelineSynchronizationState> AddPublicChangesAsync(
			string timelineKey,
			ChangeLogSchemaType schemaType,
			string expectedEnvironmentId,
			RandomSequence expectedLastChangeId,
			Change[] changes,
			string publicChangeLogLockKey,
			CancellationToken cancellationToken);

		Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken);
	}
}
