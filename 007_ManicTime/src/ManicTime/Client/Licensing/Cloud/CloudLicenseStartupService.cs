using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Http;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Storage.CloudCommunication;

namespace ManicTime.Client.Licensing.Cloud
{
    /// <summary>
    /// Asks the cloud profile for the client's licence in the background, so the start does not
    /// wait on the network. A refusal, a profile without a licence or a failed call leaves the
    /// client without one.
    /// </summary>
    public class CloudLicenseStartupService : IStartupService
    {
        private readonly CloudHttpClientFactory _cloudHttpClientFactory;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private Task _checkTask = Task.CompletedTask;

        public CloudLicenseStartupService(CloudHttpClientFactory cloudHttpClientFactory)
        {
            _cloudHttpClientFactory = cloudHttpClientFactory;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The check is not awaited and runs on the service's own token, so start returns at
            // once. The caller's token cannot cancel it; only StopAsync can.
            _checkTask = CheckLicenseAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            // Completes when the check ends or the caller's token fires, whichever comes first.
            // The check catches its own faults.
            return Task.WhenAny(_checkTask, Task.Delay(Timeout.Infinite, cancellationToken));
        }

        private async Task CheckLicenseAsync(CancellationToken cancellationToken)
        {
            try
            {
                using (var httpClient = _cloudHttpClientFactory.CreateHttpClient(NoCredentials.Value))
                {
                    var response = await httpClient.GetCloudProfileAsync(cancellationToken).ConfigureAwait(false);
                    // A status other than OK, or a profile with no licence, is logged with the
                    // numeric status, such as 404.
                    if (response.StatusCode == HttpStatusCode.OK && response.Resource?.License != null)
                        License.SetCloudLicense(response.Resource.License);
                    else
                        ApplicationLog.WriteWarning("No licence: the cloud profile grants none (" + (int)response.StatusCode + ").");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                // A cancellation that StopAsync did not cause, such as a timeout, also ends up
                // here and is logged.
                ApplicationLog.WriteWarning("No licence: the cloud profile could not be read. " + e.Message);
            }
        }
    }
}
