using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Storage
{
    /// <summary>
    /// Stands for applying the day-start shift (the hour a day starts at) to the client's views.
    /// The code that reads the shift takes it from the settings at each use, and the views are the
    /// client application's, so there is nothing to apply in this build.
    /// </summary>
    public class DayStartShiftStartupService : IStartupService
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
