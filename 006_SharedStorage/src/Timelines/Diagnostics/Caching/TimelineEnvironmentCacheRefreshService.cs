/*
 * Runs the timeline environment cache refresh in the background from startup to shutdown.
 * StartAsync launches the refresh task with the service's own cancellation source and reports
 * success at once. StopAsync cancels that source and waits for the task to finish or for one
 * minute to pass. StartAsync must run before StopAsync, because _refreshTask is set only there.
 */
using Finkit.ManicTime.Shared.StartupServices;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.Diagnostics.Caching
{
	public partial class TimelineEnvironmentCacheRefreshService : IStartupService
	{
		private readonly TimelineEnvironmentCache _timelineEnvironmentCache;
		private Task _refreshTask;
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		public TimelineEnvironmentCacheRefreshService(TimelineEnvironmentCache timelineEnvironmentCache)
		{
			_timelineEnvironmentCache = timelineEnvironmentCache;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			_refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
			return Task.FromResult(StartupServiceStartResult.Succeeded);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_cancellationTokenSource.Cancel();
			// Task.WhenAny completes when either task ends and does not rethrow a fault from the
			// refresh task.
			return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
		}
	}
}
