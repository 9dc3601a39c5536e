/*
 * Startup service that launches a background team-cache refresh task without waiting for it, and
 * on stop cancels that task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Teams.Caching
{
	public partial class TeamCacheRefreshService : IStartupService
	{
		private readonly TeamCache _teamCache;
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		private Task _refreshTask;

		public TeamCacheRefreshService(TeamCache teamCache)
		{
			_teamCache = teamCache;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			_refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);

			// Do not block start-up until teams are read
			return Task.FromResult(StartupServiceStartResult.Started);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_cancellationTokenSource.Cancel();

			// Stop completes when the refresh task ends or after one minute, whichever is first;
			// the caller's token only cuts the wait short.
			return Task.WhenAny(
				_refreshTask,
				Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
		}
	}
}
