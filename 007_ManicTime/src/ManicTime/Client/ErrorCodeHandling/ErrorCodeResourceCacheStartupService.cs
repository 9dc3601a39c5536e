using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.ErrorCodeHandling
{
    /// <summary>
    /// Stands for loading the texts that explain server error codes. The texts are the client
    /// application's resources, none of which is part of this build, so there is nothing to load.
    /// </summary>
    public class ErrorCodeResourceCacheStartupService : IStartupService
    {
        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
