using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.Sqlite;

namespace Tests.Storage
{
    /// <summary>
    /// The storage as a program builds it: modules from the framework, storage and SQLite
    /// assemblies, the settings, then the storage startup services, on a new database folder.
    /// </summary>
    public sealed class StorageHost : IDisposable
    {
        /// <summary>
        /// Each host gets a new folder under the temp path, made unique by a GUID.
        /// </summary>
        public string Folder { get; private set; } = Path.Combine(Path.GetTempPath(), "storage-tests", Guid.NewGuid().ToString("N"));
        public IContainer Container { get; private set; }
        public StartupServiceController Controller => Container.Resolve<StartupServiceController>();

        /// <summary>
        /// A folder is given to open the databases that an earlier host left there.
        /// </summary>
        public static async Task<StorageHost> StartAsync(string settingsJson = "{}", string folder = null, Action<IStartupServiceRegistry> addServices = null)
        {
            var host = new StorageHost();
            // Passing the folder of a stopped host reopens the databases it left there.
            host.Folder = folder ?? host.Folder;
            host.Build(settingsJson);
            // Configuration and database initialization are always registered. Any extra services
            // are added after these two.
            var registry = host.Container.Resolve<IStartupServiceRegistry>().Add<StorageConfigurationService>().Add<DatabaseInitializationService>();
            addServices?.Invoke(registry);
            var result = await host.Controller.ExecuteAsync(CancellationToken.None);
            // Every result other than Success throws. The test of a refused database relies on
            // this.
            if (result != StartupServiceStartResult.Success)
                throw new InvalidOperationException("Storage did not start: " + result);
            return host;
        }

        public void Build(string settingsJson)
        {
            Directory.CreateDirectory(Folder);
            // This is a static, so it applies to every host in the process.
            StorageConfigurationService.DefaultProviderName = "SQLite";
            var settings = new DynamicSettings(settingsJson)
                .Set("DatabaseDirectory", Folder)
                .Set("TempDirectory", Path.Combine(Folder, "Temp"));
            // The IContainer registration returns the captured variable, which is assigned only
            // after Build. ExternallyOwned keeps the container from disposing itself.
            IContainer container = null;
            var builder = new ContainerBuilder();
            builder.RegisterInstance(new GlobalAppSettings(new MemorySettingsSource(settings))).AsSelf().As<IGlobalAppSettingsSnapshot>();
            builder.Register(c => container).As<IContainer>().ExternallyOwned();
            builder.RegisterAssemblyModules(typeof(SharedModule).Assembly, typeof(StorageConfigurationService).Assembly, typeof(SqliteDatabaseProvider).Assembly);
            container = builder.Build();
            Container = container;
        }

        public void Dispose()
        {
            Stop();
            // An IOException from the delete is ignored, so a file still in use does not fail the
            // test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        public void Stop()
        {
            // Stop may run twice, since tests call Stop before Dispose. A second call only clears
            // the pools.
            if (Container != null)
            {
                Controller.StopAsync(TimeSpan.FromSeconds(10), CancellationToken.None).Wait();
                Container.Dispose();
            }
            Container = null;
            // Clearing the pooled SQLite connections lets the files be edited directly, reopened
            // by a new host, or deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }
    }
}
