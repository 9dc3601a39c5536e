/*
 * Runs periodic garbage collection on the timeline database, but only when that database is the
 * SQL implementation. A one-shot timer is restarted after each run, so runs never overlap. The
 * interval setting is in seconds and defaults to 60. A value of zero or less, or a non-SQL
 * database, means no timer is created and the service does nothing. An async lock orders each run
 * against StopAsync, which sets the stop flag and disposes the timer. A run already waiting on the
 * lock then sees the flag and returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class SqlTimelineGarbageCollectorService : IStartupService
    {
        /// <summary>
        /// Time limit handed to every collection run.
        /// </summary>
        private static readonly TimeSpan MaxGarbageTime = TimeSpan.FromMinutes(1);

        private readonly AsyncLock _lock = new AsyncLock();

        private readonly SqlTimelineDatabase _timelineDatabase;
        private readonly System.Timers.Timer _timer;

        private bool _isStopped;

        public SqlTimelineGarbageCollectorService(GlobalAppSettings appSettings, ITimelineDatabase timelineDatabase = null)
        {
            _timelineDatabase = timelineDatabase as SqlTimelineDatabase;
            if (_timelineDatabase != null)
            {
                var collectorInterval = appSettings.GetSnapshot().Get<int?>("timeline.database.garbageCollectorInterval") ?? 60;
                if (collectorInterval > 0)
                {
                    // AutoReset is false, so the timer fires once per Start. With the default of
                    // 60, the timer waits 60000 ms.
                    _timer = new System.Timers.Timer(collectorInterval * 1000L) {AutoReset = false};
                    // The run is started without awaiting it. Errors inside are logged in
                    // CollectGarbageAsync.
                    _timer.Elapsed += (sender, args) => OnTimerElapsed().Forget();
                }
            }
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_timer != null)
                _timer.Start();
            return Task.FromResult(StartupServiceStartResult.DidNotRestart);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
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
                // Checked under the lock, so a run that was queued behind StopAsync exits without
                // touching the disposed timer.
                if (_isStopped == true)
                    return;

                try
                {
                    await _timelineDatabase.CollectGarbageAsync(MaxGarbageTime, CancellationToken.None);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
                finally
                {
                    // Restarting in finally keeps the schedule going after an error. The stopped
                    // branch returns before the try, so it never restarts.
                    _timer.Start();
                }
            }
        }

        private async Task OnTimerElapsed()
        {
            using (Profiler.NewTask("SqlTimelineGarbageCollectorService.CollectTimer"))
                await CollectGarbageAsync().ConfigureAwait(false);
        }
    }
}
