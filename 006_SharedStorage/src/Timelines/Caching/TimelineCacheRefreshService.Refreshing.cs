/*
 * Every 30 seconds until cancelled, asks the timeline cache to refresh its timeline list with a
 * 30-second staleness limit. A failed refresh is logged and tried again on the next pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;

namespace Shared.Storage.Timelines.Caching
{
    public partial class TimelineCacheRefreshService
    {
        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // While not cancelled, errors are logged and swallowed. Once cancellation is
                // requested the filter lets them propagate, ending the loop.
                try
                {
                    await _timelineCache.RefreshTimelineListIfStaleAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                {
                    ApplicationLog.WriteError(e);
                }
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
