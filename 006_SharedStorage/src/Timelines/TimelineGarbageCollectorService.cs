/*
 * Runs periodic background cleanup of timeline storage as a startup service. A one-shot timer
 * calls OnTimerElapsed, which wraps CollectGarbageAsync in a profiling task. Each run deletes
 * unused change logs for timelines that have undo change logs, then calls the timeline service's
 * own garbage collection, and re-arms the timer when done, so runs never overlap. StopAsync shares
 * the AsyncLock and _isStopped flag, so it waits for a run in progress before disposing the timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Locking;

namespace Shared.Storage.Timelines
{
    public class TimelineGarbageCollectorService : IStartupService
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly System.Timers.Timer _timer;
        /// <summary>
        /// Set only under _lock. A tick that races with shutdown sees it and returns without
        /// re-arming the timer.
        /// </summary>
        private bool _isStopped;

        private readonly AsyncLock _lock = new AsyncLock();

        public TimelineGarbageCollectorService(
            GlobalAppSettings appSettings,
            ITimelineService timelineService,
            TimelineLockService timelineLockService)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;

            // The interval is in seconds and defaults to 60. Zero or less leaves _timer null, so
            // no collection is ever scheduled.
            var timerIntervalInSeconds = appSettings.GetSnapshot().Get<int?>("timeline.database.garbageCollectorInterval") ?? 60;
            if (timerIntervalInSeconds > 0)
            {
                // The long literal keeps the millisecond product 64-bit, so 60 gives 60000 ms.
                // AutoReset is off, so each tick fires once.
                _timer = new System.Timers.Timer(timerIntervalInSeconds * 1000L) {AutoReset = false};
                _timer.Elapsed += (sender, args) => OnTimerElapsed().Forget();
            }
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _timer?.Start();
            return Task.FromResult(StartupServiceStartResult.Running);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Because this takes the same lock as CollectGarbageAsync, stopping waits for a
            // running collection to finish.
            using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                _isStopped = true;
                _timer?.Dispose();
            }
        }

        private async Task CollectGarbageAsync()
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                if (_isStopped)
                    return;

                try
                {
                    var timelines = await _timelineService.GetTimelinesAsync(CancellationToken.None).ConfigureAwait(false);
                    foreach (var timeline in timelines
                        .Where(x => x.UndoChangeLogs.Any()))
                    {
                        try
                        {
                            // Waits up to three seconds for the update lock. A timeout or other
                            // error is logged and the loop goes on to the next timeline.
                            using (var timelineLock = await _timelineLockService
                                .LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(3), CancellationToken.None)
                                .ConfigureAwait(false))
                            {
                                await _timelineService
                                    .DeleteUnusedChangeLogsAsync(timelineLock.Timeline, CancellationToken.None);
                            }
                        }
                        catch (Exception e)
                        {
                            ApplicationLog.WriteError(e);
                        }
                    }

                    // Runs even if some timelines failed above.
                    await _timelineService.CollectGarbageAsync(
                        TimeSpan.FromHours(1),
                        TimeSpan.FromMinutes(1),
                        10000,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
                finally
                {
                    // Re-arms the one-shot timer after both success and failure.
                    _timer.Start();
                }
            }
        }

        private async Task OnTimerElapsed()
        {
            using (Profiler.NewTask("TimelineGarbageCollectorService.CollectTimer"))
            {
                await CollectGarbageAsync().ConfigureAwait(false);
            }
        }
    }
}
