/*
 * Fills the report cache at startup, refreshing it if it is older than a minute, then leaves a
 * refresh task running in the background until StopAsync cancels it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Reporting {
    /// <summary>
    /// Caches reports on startup and refreshes the cache periodically.
    /// </summary>
    public partial class ReportCacheStartupService : IStartupService
    {
        private readonly ReportCache _reportCache;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private Task _refreshTask;

        public ReportCacheStartupService(ReportCache reportCache) => _reportCache = reportCache;

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            await _reportCache.RefreshCacheIfStaleAsync(maxAge: TimeSpan.FromMinutes(1), cancellationToken: cancellationToken).ConfigureAwait(false);

            // The task is stored rather than awaited, so startup returns without waiting for it;
            // it runs on the service's own token, not the caller's.
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);

            return StartupServiceStartResult.Success;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            // Stopping waits until the refresh task finishes or one minute passes, whichever comes
            // first; cancelling the caller's token ends the wait early.
            return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }
    }
}
