using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.StartupServices
{
    /// <summary>
    /// StartupServiceRegistry keeps the type, not an instance.
    /// </summary>
    public interface IStartupService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }
}
