using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.TagCombinations
{
    public partial class TagCombinationListCacheStartupService
    {
        /// <summary>
        /// Reloads the lists whenever they are older than 30 seconds. Cancellation ends the loop by
        /// an exception from the awaited calls, as does any other error.
        /// </summary>
        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await _tagCombinationListCache.RefreshCacheIfStaleAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
