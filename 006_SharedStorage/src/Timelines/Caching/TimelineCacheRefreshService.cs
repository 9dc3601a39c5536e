/*
 * Starts a background cache refresh when the application starts and cancels it when the
 * application stops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.Timelines;

namespace Shared.Storage.Timelines.Caching
{
    public partial class TimelineCacheRefreshService : IStartupService
    {
        private readonly ITimelineCache _timelineCache;
        private Task _refreshTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public TimelineCacheRefreshService(ITimelineCache timelineCache)
        {
            _timelineCache = timelineCache;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The refresh task is kept rather than awaited, so startup continues at once.
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);

            return Task.FromResult(StartupServiceStartResult.Continue);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            // Waits for the refresh task to finish after cancellation, but for at most one minute;
            // the caller's token can also end that wait early.
            return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }
    }
}
