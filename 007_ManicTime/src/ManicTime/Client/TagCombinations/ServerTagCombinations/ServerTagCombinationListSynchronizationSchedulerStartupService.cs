/*
 * Adapts the tag combination list scheduler to the application startup services, passing start and
 * stop straight through. Start always reports Ok, unless the scheduler throws because it was
 * already started.
 */
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
  public class ServerTagCombinationListSynchronizationSchedulerStartupService : IStartupService
  {
    private readonly ServerTagCombinationListSynchronizationScheduler _serverTagCombinationListSynchronizationScheduler;

    public ServerTagCombinationListSynchronizationSchedulerStartupService(ServerTagCombinationListSynchronizationScheduler serverTagCombinationListSynchronizationScheduler)
    {
      _serverTagCombinationListSynchronizationScheduler = serverTagCombinationListSynchronizationScheduler;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
      await _serverTagCombinationListSynchronizationScheduler.StartAsync(cancellationToken);
      return StartupServiceStartResult.Ok;
    }
    
    public async Task StopAsync(CancellationToken cancellationToken)
    {
      await _serverTagCombinationListSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);
    }
  }
}
