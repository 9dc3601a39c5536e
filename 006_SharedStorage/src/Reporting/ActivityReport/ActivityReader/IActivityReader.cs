using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
	/// <summary>
	/// Reads a timeline's activities from its activity report together with the groups, group
	/// lists and folders they use.
	/// </summary>
	public interface IActivityReader
	{
		Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime? fromTime, DateTime? toTime, bool getAllFolders, CancellationToken cancellationToken);

		Task<ActivityUpdateResult> GetUpdatesAsync(Timeline timeline, Report report, DateTime fromTime, DateTime toTime, bool getAllFolders, RandomSequence lastChangeId, CancellationToken cancellationToken);
	}
}
