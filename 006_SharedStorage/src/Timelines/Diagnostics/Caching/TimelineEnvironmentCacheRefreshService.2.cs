using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.Diagnostics.Caching
{
	public partial class TimelineEnvironmentCacheRefreshService
	{
		/// <summary>
		/// Cancellation during the delay throws out of the loop. It does not end the loop through
		/// the while check.
		/// </summary>
		private async Task StartRefreshingAsync(CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// Refreshes only when the cache is older than 30 seconds, then waits 30 more.
				await _timelineEnvironmentCache.RefreshCacheIfStaleAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
				await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
