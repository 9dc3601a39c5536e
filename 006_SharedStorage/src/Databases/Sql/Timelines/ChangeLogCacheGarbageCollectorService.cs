/*
 * Periodically removes cached change logs whose keys the timeline database no longer reports. A
 * one-shot timer triggers a collection, and each collection restarts the timer when it finishes,
 * so the interval counts from the end of the previous run. An async lock serializes collection
 * with StopAsync, after which no collection runs or restarts the timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.Timelines;
using Timer = System.Timers.Timer;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeLogCacheGarbageCollectorService : IStartupService
    {
        private readonly AsyncLock _lock = new AsyncLock();
        private readonly ITimelineDatabase _timelineDatabase;
        private readonly ChangeLogCache _changeLogCache;
        private readonly Timer? _timer;
        private bool _isStopped;

        public ChangeLogCacheGarbageCollectorService(
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            ITimelineDatabase timelineDatabase,
            ChangeLogCache changeLogCache)
        {
            _timelineDatabase = timelineDatabase;
            _changeLogCache = changeLogCache;
            // Seconds, defaulting to 60 when unset; zero or a negative value creates no timer, so
            // collection never runs on its own.
            var intervalSeconds = appSettingsSnapshot.Get<int?>("timeline.database.garbageCollectorInterval") ??
                                   60;

            if (intervalSeconds > 0)
            {
                // 60 seconds becomes 60000 ms; AutoReset is off so the timer fires once per Start.
                _timer = new Timer(intervalSeconds * 1000) {AutoReset = false};
                _timer.Elapsed += (sender, args) => OnTimerElapsed().Forget();
            }
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_timer != null)
                _timer.Start();

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Waits for any running collection, then blocks further ones; the timer is disposed so
            // it cannot fire again.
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
                if (_isStopped)
                    return;

                try
                {
                    var changeLogCachedKeys = _changeLogCache.GetChangeLogKeys();

                    var actualChangeLogKeys = await _timelineDatabase.GetChangeLogKeysAsync(CancellationToken.None);
                    // Cached keys missing from the database's list are removed from all three
                    // caches through RemoveChangeLog.
                    changeLogCachedKeys.Except(actualChangeLogKeys).Each(_changeLogCache.RemoveChangeLog);
                }
                catch (Exception ex)
                {
                    // Failures are logged rather than thrown, since the timer path starts this
                    // call with Forget and nothing awaits it.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Restarted on success and failure alike; skipped after StopAsync because the
                    // early return comes before the try.
                    _timer?.Start();
                }
            }
        }

        private async Task OnTimerElapsed()
        {
            using (Profiler.NewTask("ChangeLogCacheGarbageCollectorService.CollectTimer"))
                await CollectGarbageAsync().ConfigureAwait(false);
        }
    }
}
