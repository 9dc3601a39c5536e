/*
 * Starts a background refresh of the tag combination list cache at application startup and stops
 * it at shutdown. StartAsync launches StartRefreshingAsync with the service's own token and
 * reports success immediately, without waiting for any refresh. StopAsync cancels that token, then
 * waits at most one minute, or less if the stop token fires, for the refresh task to end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.TagCombinations
{
    public partial class TagCombinationListCacheStartupService : IStartupService
    {
        private readonly TagCombinationListCache _tagCombinationListCache;

        /// <summary>
        /// Set only by StartAsync; StopAsync waits on it.
        /// </summary>
        private Task _refreshTask;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public TagCombinationListCacheStartupService(TagCombinationListCache tagCombinationListCache)
        {
            _tagCombinationListCache = tagCombinationListCache;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The start token is not forwarded; the refresh stops only when StopAsync cancels the
            // service's own token source.
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancelling first gives the refresh task the chance to finish before the one-minute
            // delay runs out.
            _cancellationTokenSource.Cancel();
            // Suppress any task exceptions and cancel.
            return Task.WhenAny(
                _refreshTask,
                Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }
    }
}
