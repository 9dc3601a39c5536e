/*
 * Starts the server synchronization scheduler with the application and, on shutdown, stops it and
 * then may run one last synchronization pass. That last pass runs only under a full-feature
 * license, with a server configured and not paused, and when the "quickExit" setting is off.
 * Screenshot synchronization is turned off first, and the method then waits for the pass to finish
 * with no timeout, so only the cancellation token can end the wait early.
 */
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Licensing;
namespace ManicTime.Client.Synchronization
{
  public class ServerSynchronizationStartupService : IStartupService
  {
    private readonly ServerSynchronizationScheduler _serverSynchronizationScheduler;
    private readonly ServerSynchronizationService _serverSynchronizationService;
    private readonly GlobalAppSettings _appSettings;

    public ServerSynchronizationStartupService(ServerSynchronizationScheduler serverSynchronizationScheduler, ServerSynchronizationService serverSynchronizationService, GlobalAppSettings appSettings)
    {
      _appSettings = appSettings;
      _serverSynchronizationScheduler = serverSynchronizationScheduler;
      _serverSynchronizationService = serverSynchronizationService;
      _appSettings = appSettings;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
      await _serverSynchronizationScheduler.StartAsync(cancellationToken);
      return StartupServiceStartResult.Ok;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
      // The scheduler is stopped first so that it cannot start a pass of its own while the final
      // pass runs.
      await _serverSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);

      var appSettings = _appSettings.GetSnapshot();
      var server = appSettings.GetServer();
      // server?.IsSyncPaused != false is true both when no server is configured (null) and when
      // sync is paused, so either case skips the final pass.
      if (!License.Current.SupportsAllFeatures() || server?.IsSyncPaused != false || appSettings.Get<bool>("quickExit"))
      {
        return;
      }

      _serverSynchronizationService.DisableScreenshotSynchronization();
      // The server supplier returns null once the token is canceled, otherwise the server read
      // from the snapshot above.
      await _serverSynchronizationService.SynchronizeAsync(() => cancellationToken.IsCancellationRequested ? null : server).ConfigureAwait(false);
      await _serverSynchronizationService.WaitForSynchronizationToCompleteAsync(Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
    }
  }
}
