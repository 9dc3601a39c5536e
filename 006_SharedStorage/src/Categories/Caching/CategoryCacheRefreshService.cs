/*
 * Background refresher run as a startup service: it reloads the category cache and then the
 * category group cache when their lists are older than 30 seconds, waits 30 seconds, and repeats
 * until stopped. Start does not wait for the first pass. Stop cancels the loop and waits for it to
 * end for at most a minute, or less if its own token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Categories.Caching
{
    public class CategoryCacheRefreshService : IStartupService
    {
        private readonly CategoryCache _categoryCache;
        private readonly CategoryGroupCache _categoryGroupCache;
        private Task _refreshTask;
        /// <summary>
        /// Owned here and cancelled only by StopAsync; the token passed to StartAsync is not used
        /// by the loop.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public CategoryCacheRefreshService(CategoryCache categoryCache, CategoryGroupCache categoryGroupCache)
        {
            _categoryCache = categoryCache;
            _categoryGroupCache = categoryGroupCache;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Not awaited: the service reports success at once and the loop keeps running.
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }

        /// <summary>
        /// Cancellation ends the loop by an exception from the awaited calls. Any other error is
        /// logged and retried on the next pass.
        /// </summary>
        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A failure here skips the group refresh for this pass; both are retried after
                    // the delay.
                    await _categoryCache.RefreshCacheIfStaleAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                    await _categoryGroupCache.RefreshCacheIfStaleAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                {
                    ApplicationLog.WriteError(e);
                }
                // The delay equals the max age, so each later pass usually finds both lists stale.
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
