using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AppSettings.Settings;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Licensing;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using IDisposable = System.IDisposable;

namespace ManicTime.Client.Storage.ServerStatus
{
    /// <summary>
    /// Keeps the last sync status per server entity and drops entries whose sync state has changed
    /// with settings or licence. All state is guarded by _syncRoot.
    /// </summary>
    public class ServerStatusCache
    {
        #region Fields

        private readonly GlobalAppSettings _appSettings;
        private readonly ServerSynchronizationService _serverSynchronizationService;
        private readonly IObserver<SynchronizationStatusChanged> _serverStatusChangeChangedObserver;
        private readonly IObservable<LicenseChanged> _licenseChangedObservable;

        private readonly object _syncRoot = new object();
        private IDisposable _appSettingsSubscription;
        private IDisposable _licenseSubscription;
        private IDisposable _synchronizationSubscription;
        private Dictionary<string, SettingsServer> _servers = new Dictionary<string, SettingsServer>();

        #endregion

        #region Properties

        /// <summary>
        /// Keyed by server id, entity type and entity key, built the same way as GetKey.
        /// </summary>
        public Dictionary<string, SynchronizationStatusChanged> LastStatusMessages { get; }

        #endregion

        #region Construction

        public ServerStatusCache(GlobalAppSettings appSettings, ServerSynchronizationService serverSynchronizationService, IObserver<SynchronizationStatusChanged> serverStatusChangeChangedObserver, IObservable<LicenseChanged> licenseChangedObservable)
        {
            _appSettings = appSettings;
            _serverSynchronizationService = serverSynchronizationService;
            _serverStatusChangeChangedObserver = serverStatusChangeChangedObserver;
            _licenseChangedObservable = licenseChangedObservable;
            LastStatusMessages = new Dictionary<string, SynchronizationStatusChanged>();
        }

        #endregion

        #region Public API

        public void Start()
        {
            lock (_syncRoot)
            {
                _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
                _licenseSubscription = _licenseChangedObservable.Subscribe(OnLicenseChanged);
                _synchronizationSubscription = _serverSynchronizationService.Observe().Subscribe(OnSynchronizationStatusChanged);

                // Licence before and after are the same here, so only server settings can lead to
                // entries being removed.
                UpdateServerStatusCache(License.Current, License.Current, _appSettings.GetSnapshot().GetAllValidServers().ToArray());
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                _appSettingsSubscription.Dispose();
                _licenseSubscription.Dispose();
                _synchronizationSubscription.Dispose();
            }
        }

        #endregion

        #region Event handlers

        private void OnSynchronizationStatusChanged(SynchronizationStatusChanged synchronizationStatusChangedMessage)
        {
            lock (_syncRoot)
            {
                // Status from servers not in the current settings is ignored.
                if (!_servers.ContainsKey(synchronizationStatusChangedMessage.ServerId))
                {
                    return;
                }

                LastStatusMessages[GetKey(synchronizationStatusChangedMessage)] = synchronizationStatusChangedMessage;
            }

            // Forwarded outside the lock so observers cannot block other handlers.
            _serverStatusChangeChangedObserver.OnNext(synchronizationStatusChangedMessage);
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            lock (_syncRoot)
            {
                // Ignores callbacks raised while Start is still subscribing, before this field is
                // set.
                if (_appSettingsSubscription == null)
                {
                    return;
                }

                UpdateServerStatusCache(License.Current, License.Current, appSettingsSnapshot.GetAllValidServers().ToArray());
            }
        }

        private void OnLicenseChanged(LicenseChanged licenseChanged)
        {
            lock (_syncRoot)
            {
                // Only a change in SupportsAllFeatures can change what is enabled, so other
                // licence changes are skipped.
                if (_licenseSubscription == null || licenseChanged.LicenseAfterChange.SupportsAllFeatures() == licenseChanged.LicenseBeforeChange.SupportsAllFeatures())
                {
                    return;
                }

                // No server list is passed, so the current servers are kept and only the licence
                // is compared.
                UpdateServerStatusCache(licenseChanged.LicenseBeforeChange, licenseChanged.LicenseAfterChange);
            }
        }

        #endregion

        #region Server status cache update

        /// <summary>
        /// Compares what was enabled before and after, per server, and removes status for timelines
        /// or screenshots whose enabled state flipped. A server that is new counts as fully
        /// disabled before the change. Callers must hold _syncRoot.
        /// </summary>
        private void UpdateServerStatusCache(License licenseBeforeChange, License licenseAfterChange, SettingsServer[] servers = null)
        {
            var oldServers = _servers;

            if (servers != null)
            {
                // ToDictionary throws if two servers share an id.
                _servers = servers.ToDictionary(s => s.Id);
            }

            foreach (var newServer in _servers.Values)
            {
                var oldServer = oldServers.GetValueOrDefault(newServer.Id);

                // A paused server or a licence without all features counts as having no timelines
                // enabled.
                var enabledTimelinesBeforeChange = !(oldServer?.IsSyncPaused ?? true) && licenseBeforeChange.SupportsAllFeatures()
                    ? oldServer.Timelines.Select(t => t.SchemaName).ToArray()
                    : new string[0];
                var enabledTimelinesAfterChange = !newServer.IsSyncPaused && licenseAfterChange.SupportsAllFeatures()
                    ? newServer.Timelines.Select(t => t.SchemaName).ToArray()
                    : new string[0];

                var screenshotPublishEnabledBeforeChange = !(oldServer?.IsSyncPaused ?? true) && licenseBeforeChange.SupportsAllFeatures() &&
                                                           oldServer.PublishScreenshots;
               var screenshotPublishEnabledAfterChange = !newServer.IsSyncPaused && licenseAfterChange.SupportsAllFeatures() &&
                                                           newServer.PublishScreenshots;


               // Removal happens in both directions because any flip can change what a full resync
               // needs.
               var enabledTimelinesRiskingFullResynchronization = enabledTimelinesAfterChange
                    .Except(enabledTimelinesBeforeChange).ToArray();

                var disabledTimelinesRiskingFullResynchronization = enabledTimelinesBeforeChange
                    .Except(enabledTimelinesAfterChange).ToArray();

                foreach (var schemaName in disabledTimelinesRiskingFullResynchronization)
                {
                    var statusEntityKey = ServerSynchronizationHelper.GetSynchronizationEntityKey(newServer.Id, SynchronizationEntityType.Timeline, schemaName);

                    if (LastStatusMessages.ContainsKey(statusEntityKey))
                    {
                        LastStatusMessages.Remove(statusEntityKey);
                    }
                }

                foreach (var schemaName in enabledTimelinesRiskingFullResynchronization)
                {
                    var statusEntityKey = ServerSynchronizationHelper.GetSynchronizationEntityKey(newServer.Id, SynchronizationEntityType.Timeline, schemaName);

                    if (LastStatusMessages.ContainsKey(statusEntityKey))
                    {
                        LastStatusMessages.Remove(statusEntityKey);
                    }
                }

                if (screenshotPublishEnabledBeforeChange != screenshotPublishEnabledAfterChange)
                {
                    // Screenshots have one status per server, so the entity key is null.
                    var statusEntityKey = ServerSynchronizationHelper.GetSynchronizationEntityKey(newServer.Id, SynchronizationEntityType.Screenshots, null);

                    if (LastStatusMessages.ContainsKey(statusEntityKey))
                    {
                        LastStatusMessages.Remove(statusEntityKey);
                    }                    
                }
            }
        }

        private string GetKey(SynchronizationStatusChanged synchronizationStatusChangedMessage)
        {
            return ServerSynchronizationHelper.GetSynchronizationEntityKey(synchronizationStatusChangedMessage.ServerId,
                synchronizationStatusChangedMessage.EntityType, synchronizationStatusChangedMessage.EntityKey);
        }
        #endregion
    }
}
