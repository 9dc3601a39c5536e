/*
 * Polls the report cache until cancelled, asking for a refresh with a one-minute staleness limit
 * and then waiting a minute. Any exception, including the cancellation thrown by Task.Delay, ends
 * the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting
{
    public partial class ReportCacheStartupService
    {
        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await _reportCache.RefreshCacheIfStaleAsync(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
