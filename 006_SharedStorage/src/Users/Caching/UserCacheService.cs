/*
 * Runs a background loop at startup that keeps the user cache fresh. Every half hour it asks the
 * cache to reload if its list is older than five minutes. Stopping cancels the loop and waits at
 * most one minute for it to end.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Users.Caching
{
    public class UserCacheService : IStartupService
    {
        private readonly UserCache _userCache;
        private Task _refreshTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    
        public UserCacheService(UserCache userCache)
        {
            _userCache = userCache;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The loop is started but not awaited, so startup reports Started right away. Its own
            // token source is separate from the startup token.
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            // Completes when the loop ends or one minute passes, whichever is first. It does not
            // report which one happened.
            return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }

        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A cancellation during the refresh surfaces here and ends the loop.
                    await _userCache.RefreshCacheIfStaleAsync(TimeSpan.FromMinutes(5), cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    // A failure is logged, followed by a 5-second pause and then the regular
                    // half-hour wait.
                    Debug.WriteLine("Error updating user cache: " + e);

                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                }

                // A cancellation during either delay throws out of the loop and ends the task as
                // canceled.
                await Task.Delay(TimeSpan.FromHours(0.5), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
