/*
 * Startup step that loads the stored settings into DatabaseSettingsSource and then registers the
 * source with GlobalAppSettings. Loading comes first, so the source already holds database values
 * when it is added; if the load throws, the source is never added and startup fails.
 */
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.StartupServices;

namespace Shared.Storage.AppSettings
{
    public class DatabaseSettingsSourceStartupService : IStartupService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly DatabaseSettingsSource _databaseSettingsSource;

        public DatabaseSettingsSourceStartupService(
            GlobalAppSettings appSettings,
            DatabaseSettingsSource databaseSettingsSource)
        {
            _appSettings = appSettings;
            _databaseSettingsSource = databaseSettingsSource;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            await _databaseSettingsSource.RefreshAsync(cancellationToken).ConfigureAwait(false);

            _appSettings.AddSource(_databaseSettingsSource);

            return StartupServiceStartResult.Success;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Nothing to stop; returns an already completed task.
            return Task.FromResult(0);
        }
    }
}
