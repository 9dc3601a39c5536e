using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Licensing
{
    /// <summary>
    /// While the client runs, every change of the current licence goes out on the program's
    /// LicenseChanged event stream.
    /// </summary>
    public class ObservableLicenseStatusStartupService : IStartupService
    {
        private readonly IObserver<LicenseChanged> _licenseChangedObserver;
        private IDisposable _subscription;

        public ObservableLicenseStatusStartupService(IObserver<LicenseChanged> licenseChangedObserver)
        {
            _licenseChangedObserver = licenseChangedObserver;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Only OnNext is forwarded. Errors and completion of CurrentChanged never reach the
            // observer.
            _subscription = License.CurrentChanged.Subscribe(_licenseChangedObserver.OnNext);
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Null-safe, so stopping without a start passes. After this, no change is forwarded.
            _subscription?.Dispose();
            return Task.CompletedTask;
        }
    }
}
