/*
 * Every 30 seconds until cancelled, asks the team cache to refresh if it is 30 seconds stale; any
 * exception or the cancellation ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Teams.Caching
{
	public partial class TeamCacheRefreshService
	{
		private async Task StartRefreshingAsync(CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				await _teamCache.RefreshCacheIfStaleAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
				await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
