using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Licensing;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Runs the server synchronization on a one-shot timer: first 5 seconds after the start, then
    /// the server's sync interval (SyncInterval minutes, 10 when the settings give none) after each
    /// run, and at once when the licence is upgraded to full. It runs only under a licence that
    /// supports all features.
    /// </summary>
    public class ServerSynchronizationScheduler
    {
        private readonly ServerSynchronizationService _serverSynchronizationService;
        private readonly GlobalAppSettings _appSettings;
        private readonly IObservable<LicenseChanged> _licenseChangedObservable;
        private readonly object _syncRoot = new object();
        private IDisposable _licenseChangedSubscription;
        private System.Timers.Timer _updateTimer;

        public ServerSynchronizationScheduler(ServerSynchronizationService serverSynchronizationService, GlobalAppSettings appSettings, IObservable<LicenseChanged> licenseChangedObservable)
        {
            _serverSynchronizationService = serverSynchronizationService;
            _appSettings = appSettings;
            _licenseChangedObservable = licenseChangedObservable;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (_updateTimer != null)
                    throw new InvalidOperationException("Already started");

                _licenseChangedSubscription = _licenseChangedObservable.Subscribe(OnLicenseChanged);
                _updateTimer = new System.Timers.Timer { AutoReset = false };
                _updateTimer.Elapsed += (_, __) => SynchronizeAsync().Forget();
                StartTimer(TimeSpan.FromSeconds(5));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A run in progress stops at its next step.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                _licenseChangedSubscription?.Dispose();
                _licenseChangedSubscription = null;
                _updateTimer?.Dispose();
                _updateTimer = null;
            }
            return Task.CompletedTask;
        }

        private async Task SynchronizeAsync()
        {
            lock (_syncRoot)
            {
                if (_updateTimer == null)
                    return;
                if (!License.Current.SupportsAllFeatures())
                {
                    ApplicationLog.WriteInfo("Server synchronization is held back: the licence does not support all features.");
                    return;
                }
            }

            try
            {
                await _serverSynchronizationService.SynchronizeAsync(() => _updateTimer == null ? null : _appSettings.GetSnapshot().GetServer()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }

            lock (_syncRoot)
            {
                if (_updateTimer != null)
                    StartTimer(TimeSpan.FromMinutes(_appSettings.GetSnapshot().GetServer()?.SyncInterval ?? 10));
            }
        }

        /// <summary>
        /// Callers hold the lock and a timer.
        /// </summary>
        private void StartTimer(TimeSpan time)
        {
            _updateTimer.Stop();
            _updateTimer.Interval = time.TotalMilliseconds;
            _updateTimer.Start();
        }

        /// <summary>
        /// Only an upgrade to full runs the synchronization; after a downgrade the next run is held
        /// back.
        /// </summary>
        private void OnLicenseChanged(LicenseChanged licenseChanged)
        {
            if (licenseChanged.LicenseAfterChange.SupportsAllFeatures() && !licenseChanged.LicenseBeforeChange.SupportsAllFeatures())
                SynchronizeAsync().Forget();
        }
    }
}
