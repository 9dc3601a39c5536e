using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.AppSettings.Settings;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.Components.Synchronization.ConflictActions;
using ManicTime.Client.Storage.Synchronization;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Makes the parts of a timeline synchronization: the server's side for a server of the
    /// settings, this device's side, and each timeline's state handler.
    /// </summary>
    public class TimelineSynchronizationFactory
    {
        private readonly Func<string, IServerHttpCredentials, KeyValuePair<string, string>[], IRemoteTimelineSynchronizationDatabase> _createRemoteDatabase;
        private readonly Func<ILocalTimelineSynchronizationDatabase> _createLocalDatabase;

        public TimelineSynchronizationFactory(Func<string, IServerHttpCredentials, KeyValuePair<string, string>[], IRemoteTimelineSynchronizationDatabase> createRemoteDatabase, Func<ILocalTimelineSynchronizationDatabase> createLocalDatabase)
        {
            _createRemoteDatabase = createRemoteDatabase;
            _createLocalDatabase = createLocalDatabase;
        }

        public IRemoteTimelineSynchronizationDatabase CreateRemoteDatabase(SettingsServer server)
        {
            // Each call makes a new remote database from the server's URL, credentials and extra
            // headers. Nothing is kept between calls.
            return _createRemoteDatabase(server.Url, server.Credentials, server.DefaultRequestHeaders);
        }

        public ILocalTimelineSynchronizationDatabase CreateLocalDatabase()
        {
            // Each call returns whatever the injected function makes.
            return _createLocalDatabase();
        }

        public ITimelineSynchronizationStateHandler CreateStateHandler(string timelineKey, string deviceEnvironmentId)
        {
            // A new handler for each timeline and device. Handlers are never shared.
            return new TimelineSynchronizationStateHandler(timelineKey, deviceEnvironmentId);
        }
    }
}
