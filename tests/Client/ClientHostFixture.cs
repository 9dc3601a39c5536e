using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Http;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.ServerCommunication;
using SyncServer;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// The client as examples/ClientHost builds and starts it, on a new database folder, and
    /// stand-in sync servers on free ports.
    /// </summary>
    public sealed class ClientHostFixture : IDisposable
    {
        private readonly List<Server> _servers = new List<Server>();

        public ClientHostFixture()
        {
            // The folder must exist before the container is built on it. Temp sits inside it, so
            // the delete in Dispose removes both.
            Directory.CreateDirectory(Folder);
            Container = ClientHost.Program.BuildContainer(new DynamicSettings().Set("DatabaseDirectory", Folder).Set("TempDirectory", Path.Combine(Folder, "Temp")));
            ClientHost.Program.AddStartupServices(Container.Resolve<IStartupServiceRegistry>());
            // A constructor cannot await, so the start is waited on with Result. Any result other
            // than Success fails every test of the collection.
            var result = Container.Resolve<StartupServiceController>().ExecuteAsync(CancellationToken.None).Result;
            if (result != StartupServiceStartResult.Success)
                throw new InvalidOperationException("The client did not start: " + result);
        }

        /// <summary>
        /// Initializers run before the constructor body, so Folder is already set when it is
        /// created. A new GUID per instance keeps a second fixture's database apart from this one.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "client-tests", Guid.NewGuid().ToString("N"));

        public IContainer Container { get; }

        public T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        public Server StartServer(ServerOptions options = null)
        {
            options = options ?? new ServerOptions();
            // Port 0 makes the OS choose a free loopback port. The listener is stopped at once so
            // Server.Start can bind that port. The caller's options object keeps the port written
            // into it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            options.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = Server.Start(options);
            _servers.Add(server);
            return server;
        }

        public ServerHttpClient CreateHttpClient(Server server, IServerHttpCredentials credentials = null)
        {
            return Resolve<ServerHttpClientFactory>().CreateHttpClient(server.Url, credentials ?? NoCredentials.Value);
        }

        /// <summary>
        /// From now on the settings name this server, sharing timelines of these types, as the one
        /// the client syncs with.
        /// </summary>
        public void UseServer(Server server, params string[] sharedTimelineTypes)
        {
            // Each call adds one more source. The Id must match the one ServerSynchronizationTests
            // passes to GetSynchronizationEntityKey.
            Resolve<GlobalAppSettings>().AddSource(new MemorySettingsSource(new DynamicSettings()
                .Set(DynamicSettingKeys.TagSource_Migration_AssignedByUserVersion, new { Id = "stand-in", Url = server.Url, Timelines = sharedTimelineTypes.Select(t => new { SchemaName = t }) })));
        }

        public void Dispose()
        {
            Resolve<StartupServiceController>().StopAsync(TimeSpan.FromSeconds(10), CancellationToken.None).Wait();
            Container.Dispose();
            _servers.ForEach(s => s.Dispose());
            // Pooled SQLite connections keep the database files open, so they are cleared before
            // the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // A file still held only leaves the folder behind.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit gives every class in the "Client" collection this one instance and runs them one after
    /// another. They share one database, so each test keeps to its own keys and devices.
    /// </summary>
    [CollectionDefinition("Client")]
    public class ClientCollection : ICollectionFixture<ClientHostFixture>
    {
    }
}
