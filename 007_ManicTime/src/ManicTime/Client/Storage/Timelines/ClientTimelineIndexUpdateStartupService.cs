using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Storage.Timelines
{
    /// <summary>
    /// Keeps the real-time change log indexes current while the client runs.
    /// </summary>
    public class ClientTimelineIndexUpdateStartupService : IStartupService
    {
        private readonly ClientTimelineIndexUpdateService _clientTimelineIndexUpdateService;

        public ClientTimelineIndexUpdateStartupService(ClientTimelineIndexUpdateService clientTimelineIndexUpdateService)
        {
            _clientTimelineIndexUpdateService = clientTimelineIndexUpdateService;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Start is synchronous, so startup does not wait for indexing. Stopping passes the
            // caller's token on to the update service.
            _clientTimelineIndexUpdateService.Start();
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return _clientTimelineIndexUpdateService.StopAsync(cancellationToken);
        }
    }
}
