/*
 * Ties the change log index updater to application startup and shutdown. StartAsync starts the
 * updater and reports Started at once, without waiting for any indexing. StopAsync hands the token
 * to the updater's stop and returns that task.
 */
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Finkit.ManicTime.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public class TimelineIndexStartupService : IStartupService
    {
        private readonly ChangeLogIndexUpdater _changeLogIndexUpdater;

        public TimelineIndexStartupService(ChangeLogIndexUpdater changeLogIndexUpdater)
        {
            _changeLogIndexUpdater = changeLogIndexUpdater;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _changeLogIndexUpdater.Start();
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return _changeLogIndexUpdater.StopAsync(cancellationToken);
        }
    }
}
