using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.Caching
{
    public partial class TimelineCacheRefreshService
    {
        /// <summary>
        /// Refreshes only if the cached list is older than 30 seconds. The wait starts after each
        /// refresh, so a slow refresh makes the cycle longer.
        /// </summary>
        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await _timelineCache.RefreshTimelineListIfStaleAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
