using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings.Settings;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Storage.Synchronization.Screenshots;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Synchronizes with a server of the settings, one run at a time: the timelines of each type
    /// the server shares from devices (this device's timelines and the server's timelines of that
    /// type), then, when the server takes screenshots, the screenshots this device captured since
    /// the last one the server has. Each timeline type and the screenshots report their start,
    /// progress and end or error. A run stops between steps once the server provider gives null.
    /// </summary>
    public class ServerSynchronizationService
    {
        private const int MaxBatchSize = 1000;

        private readonly TimelineSynchronizationFactory _timelineSynchronizationFactory;
        private readonly TimelineSynchronizationService _timelineSynchronizationService;
        private readonly ITimelineService _timelineService;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly LocalScreenshotSynchronizationDatabase _localScreenshotSynchronizationDatabase;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly Subject<SynchronizationStatusChanged> _statusChanged = new Subject<SynchronizationStatusChanged>();
        private readonly SemaphoreSlim _runLock = new SemaphoreSlim(1, 1);
        private volatile bool _isScreenshotSynchronizationDisabled;
        private bool _isFirstScreenshotSynchronization = true;

        public ServerSynchronizationService(
            TimelineSynchronizationFactory timelineSynchronizationFactory,
            TimelineSynchronizationService timelineSynchronizationService,
            ITimelineService timelineService,
            ServerHttpClientFactory serverHttpClientFactory,
            LocalScreenshotSynchronizationDatabase localScreenshotSynchronizationDatabase,
            IDeviceInfoReader deviceInfoReader)
        {
            _timelineSynchronizationFactory = timelineSynchronizationFactory;
            _timelineSynchronizationService = timelineSynchronizationService;
            _timelineService = timelineService;
            _serverHttpClientFactory = serverHttpClientFactory;
            _localScreenshotSynchronizationDatabase = localScreenshotSynchronizationDatabase;
            _deviceInfoReader = deviceInfoReader;
        }

        public IObservable<SynchronizationStatusChanged> Observe()
        {
            return _statusChanged;
        }

        /// <summary>
        /// From now on runs leave the screenshots out.
        /// </summary>
        public void DisableScreenshotSynchronization()
        {
            _isScreenshotSynchronizationDisabled = true;
        }

        /// <summary>
        /// Waits for a run in progress, then runs with the server the provider gives, unless it
        /// gives none or its synchronization is paused.
        /// </summary>
        public async Task SynchronizeAsync(Func<SettingsServer> getServer)
        {
            await _runLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var server = getServer();
                if (server == null || server.IsSyncPaused)
                    return;
                var deviceEnvironmentId = (await _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).ConfigureAwait(false)).EnvironmentId;
                foreach (var serverTimeline in (server.Timelines ?? new SettingsServerTimeline[0]).Where(t => t.Includes(t.SchemaName, TimelineHome.Device)))
                {
                    if (getServer() == null)
                        return;
                    await SynchronizeTimelinesAsync(server, serverTimeline.SchemaName, deviceEnvironmentId, getServer).ConfigureAwait(false);
                }
                if (server.PublishScreenshots && !_isScreenshotSynchronizationDisabled && getServer() != null)
                    await SynchronizeScreenshotsAsync(server, getServer).ConfigureAwait(false);
            }
            finally
            {
                _runLock.Release();
            }
        }

        /// <summary>
        /// Returns when no run is in progress, or when the timeout has passed.
        /// </summary>
        public async Task WaitForSynchronizationToCompleteAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (await _runLock.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                _runLock.Release();
        }

        /// <summary>
        /// Every timeline of the type that this device or the server holds; one timeline's failure
        /// does not stop the others, and the type reports the first failure.
        /// </summary>
        private async Task SynchronizeTimelinesAsync(SettingsServer server, string schemaName, string deviceEnvironmentId, Func<SettingsServer> getServer)
        {
            Publish(server, SynchronizationEntityType.Timeline, schemaName, SynchronizationStatusChangeType.Started, null, null);
            var error = (Exception)null;
            try
            {
                var remote = _timelineSynchronizationFactory.CreateRemoteDatabase(server);
                var local = _timelineSynchronizationFactory.CreateLocalDatabase();
                var localTimelines = (await _timelineService.GetTimelinesAsync(CancellationToken.None).ConfigureAwait(false)).Where(t => t.Schema.Type.Name == schemaName).ToArray();
                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(server.Url, server.Credentials, server.DefaultRequestHeaders))
                {
                    var serverTimelines = await httpClient.GetTimelinesAsync(null, true, null, schemaName, CancellationToken.None).ConfigureAwait(false);
                    foreach (var timelineKey in localTimelines.Select(t => t.TimelineKey).Union(serverTimelines.Resource.Timelines.Select(t => t.TimelineKey)))
                    {
                        if (getServer() == null)
                            break;
                        // A master only sends its changes; a replica, or a timeline that is yet to
                        // be made here, takes the server's too.
                        var direction = localTimelines.Any(t => t.TimelineKey == timelineKey && t.PrivateChangeLog == null) ? TimelineSynchronizationDirection.LocalToRemote : TimelineSynchronizationDirection.Both;
                        try
                        {
                            await _timelineSynchronizationService.SynchronizeAsync(
                                remote,
                                local,
                                _timelineSynchronizationFactory.CreateStateHandler(timelineKey, deviceEnvironmentId),
                                direction,
                                MaxBatchSize,
                                false,
                                null,
                                () => getServer() != null,
                                progress => Publish(server, SynchronizationEntityType.Timeline, schemaName, SynchronizationStatusChangeType.ProgressChanged, progress, null),
                                CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            ApplicationLog.WriteError(e);
                            error = error ?? e;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                error = e;
            }
            Publish(server, SynchronizationEntityType.Timeline, schemaName, error == null ? SynchronizationStatusChangeType.Completed : SynchronizationStatusChangeType.ErrorOccured, null, error);
        }

        /// <summary>
        /// Runs only when the server takes screenshots and knows this device; the first run waits
        /// once for the server to set the device up.
        /// </summary>
        private async Task SynchronizeScreenshotsAsync(SettingsServer server, Func<SettingsServer> getServer)
        {
            Publish(server, SynchronizationEntityType.Screenshots, null, SynchronizationStatusChangeType.Started, null, null);
            var error = (Exception)null;
            try
            {
                var remote = new WebRemoteScreenshotSynchronizationDatabase(_serverHttpClientFactory, server.Url, server.Credentials, server.DefaultRequestHeaders, _deviceInfoReader);
                var remoteState = await remote.GetScreenshotStateAsync(_isFirstScreenshotSynchronization, CancellationToken.None).ConfigureAwait(false);
                _isFirstScreenshotSynchronization = false;
                var localState = await _localScreenshotSynchronizationDatabase.GetScreenshotStateAsync(false, CancellationToken.None).ConfigureAwait(false);
                if (remoteState?.Enabled == true && remoteState.Environment != null && localState.LastSequence > (remoteState.LastSequence ?? 0))
                {
                    foreach (var path in await _localScreenshotSynchronizationDatabase.GetScreenshotsAfterAsync(remoteState.LastSequence, CancellationToken.None).ConfigureAwait(false))
                    {
                        if (getServer() == null)
                            break;
                        await remote.SendScreenshotAsync(await _localScreenshotSynchronizationDatabase.ReadScreenshotAsync(path, CancellationToken.None).ConfigureAwait(false), CancellationToken.None).ConfigureAwait(false);
                        if (_localScreenshotSynchronizationDatabase.DeleteScreenshotsAfterSynchronization)
                            await _localScreenshotSynchronizationDatabase.DeleteScreenshotAsync(path, CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                error = e;
            }
            Publish(server, SynchronizationEntityType.Screenshots, null, error == null ? SynchronizationStatusChangeType.Completed : SynchronizationStatusChangeType.ErrorOccured, null, error);
        }

        private void Publish(SettingsServer server, SynchronizationEntityType entityType, string entityKey, SynchronizationStatusChangeType changeType, int? progress, Exception exception)
        {
            _statusChanged.OnNext(new SynchronizationStatusChanged(server.Id, entityType, entityKey, changeType, progress, exception));
        }
    }
}
