/*
 * Startup service that periodically asks ITimelineIndexService to collect index garbage. A
 * one-shot timer calls OnTimerElapsed, which runs CollectGarbageAsync inside a profiler task.
 * Collection runs under an async lock and restarts the timer in finally, so the next run is only
 * scheduled after the previous one ends. StopAsync takes the same lock, sets the stopped flag and
 * disposes the timer, so a collection never overlaps stopping and none runs afterwards.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using Timer = System.Timers.Timer;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
	public class ChangeLogIndexGarbageCollectorService : IStartupService
	{
		private readonly ITimelineIndexService _timelineIndexService;
		private readonly AsyncLock _lock = new AsyncLock();
		private readonly Timer _timer;
		
		private bool _isStopped;

		public ChangeLogIndexGarbageCollectorService(GlobalAppSettings appSettings, ITimelineIndexService timelineIndexService)
		{
			_timelineIndexService = timelineIndexService;

			var settings = appSettings.GetSnapshot();
			// The interval is in seconds and defaults to 60. Zero or a negative value leaves
			// _timer null, which turns off periodic runs, while direct calls to
			// CollectGarbageAsync still work.
			var interval = settings.Get<int?>("timeline.database.garbageCollectorInterval") ?? 60;
			if (interval > 0)
			{
				// AutoReset is off, so a setting of 60 gives one 60000 ms wait per run, rearmed in
				// CollectGarbageAsync.
				_timer = new Timer(interval*1000) {AutoReset = false};
				_timer.Elapsed += (sender, args) => OnTimerElapsed().Forget();
			}
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			_timer?.Start();
			return Task.FromResult(StartupServiceStartResult.Successful);
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			using (await _lock.LockAsync(cancellationToken))
			{
				_isStopped = true;
				_timer?.Dispose();
			}
		}

		public async Task CollectGarbageAsync()
		{
			using (await _lock.LockAsync())
			{
				// Once stopped, it returns before the finally block, so the timer is not
				// restarted.
				if (_isStopped)
					return;

				try
				{
					await _timelineIndexService.CollectIndexGarbageAsync(CancellationToken.None);
				}
				catch (Exception ex)
				{
					// Errors are logged and swallowed, so a failed run still reschedules the
					// timer.
					ApplicationLog.WriteError(ex);
				}
				finally
				{
					_timer?.Start();
				}
			}
		}

		private async Task OnTimerElapsed()
		{
			using (Profiler.NewTask($"{nameof(ChangeLogIndexGarbageCollectorService)}.CollectTimer"))
				await CollectGarbageAsync()
					.ConfigureAwait(false);
		}
	}
}
