/*
 * Runs the timeline master and replica check in the background: once a minute from a timer and
 * whenever the global app settings publish a value, each run calling the changer with one shared
 * cancellation token. A count of running checks lets StopAsync stop both triggers, cancel the
 * token and then poll every 100 ms until the count reaches zero.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.StartupServices;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.Synchronization
{
    public class TimelineMasterAndReplicaChangeService : IStartupService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly TimelineMasterAndReplicaChanger _changer;
        private readonly Timer _checkTimer;
        /// <summary>
        /// Cancelled only in StopAsync, so every check still running sees the cancellation through
        /// the same token.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private IDisposable _settingsSubscription;
        /// <summary>
        /// Number of checks in progress, changed with Interlocked because timer and settings
        /// callbacks can overlap.
        /// </summary>
        private int _checkCount;

        public TimelineMasterAndReplicaChangeService(GlobalAppSettings appSettings, TimelineMasterAndReplicaChanger changer)
        {
            _appSettings = appSettings;
            _changer = changer;
            _checkTimer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _checkTimer.Elapsed += (sender, args) => CheckTimelines();
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _settingsSubscription = _appSettings.Subscribe(_ => CheckTimelines());
            _checkTimer.Start();
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _checkTimer.Stop();
            _settingsSubscription?.Dispose();
            _cancellationTokenSource.Cancel();
            while (_checkCount > 0)
            {
                // The caller's token bounds this wait; if it is cancelled, Task.Delay throws and
                // the method ends before the checks finish.
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Being async void, this method must handle its own failures: cancellation is ignored,
        /// other exceptions are logged, and the finally block keeps the counter balanced in every
        /// case.
        /// </summary>
        private async void CheckTimelines()
        {
            Interlocked.Increment(ref _checkCount);
            try
            {
                await _changer.CheckTimelinesAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _checkCount);
            }
        }
    }
}
