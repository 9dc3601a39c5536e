using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.StartupServices;

namespace Tests.Tracker
{
    /// <summary>
    /// The client as examples/ClientHost builds and starts it, on a new database folder, with the
    /// tracker publishing the given events.
    /// </summary>
    public sealed class TrackerClientHost : IDisposable
    {
        private TrackerClientHost(IContainer container, string folder)
        {
            Container = container;
            Folder = folder;
        }

        public IContainer Container { get; private set; }

        public string Folder { get; }

        public static async Task<TrackerClientHost> StartAsync(string[] events, DynamicSettings settings = null)
        {
            // Each host gets its own folder, so tests never share a database.
            var folder = Path.Combine(Path.GetTempPath(), "tracker-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "events.jsonl"), events);
            // The folder settings are set on top of the caller's settings.
            var container = ClientHost.Program.BuildContainer((settings ?? new DynamicSettings())
                .Set("DatabaseDirectory", folder).Set("TempDirectory", Path.Combine(folder, "Temp")).Set("TrackerEventFile", Path.Combine(folder, "events.jsonl")));
            var host = new TrackerClientHost(container, folder);
            ClientHost.Program.AddStartupServices(container.Resolve<IStartupServiceRegistry>());
            var result = await container.Resolve<StartupServiceController>().ExecuteAsync(CancellationToken.None);
            if (result != StartupServiceStartResult.Success)
            {
                // Disposing removes the folder of a client that failed to start.
                host.Dispose();
                throw new InvalidOperationException("The client did not start: " + result);
            }
            return host;
        }

        public void Stop()
        {
            // Stop runs only once, so Dispose after an explicit Stop does nothing more here.
            if (Container == null)
                return;
            Container.Resolve<StartupServiceController>().StopAsync(TimeSpan.FromSeconds(10), CancellationToken.None).Wait();
            Container.Dispose();
            Container = null;
            // Pooled SQLite connections can keep the database files open, which would stop the
            // folder from being deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }

        public void Dispose()
        {
            Stop();
            // A folder that cannot be deleted is left in the temp directory rather than failing
            // the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
