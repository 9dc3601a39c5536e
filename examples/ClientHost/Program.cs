// The client application's part, played here because its program is not in the repository: it
// builds the container from the parts' Autofac modules, takes Name=Value settings (the stores add
// the settings they hold), starts the storage, client and tracking startup services (the tracker
// publishing the events of the file it is given), runs until Ctrl+C or the end of standard input,
// and stops them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Storage;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using Shared.Storage;
using Shared.Storage.Sqlite;

namespace ClientHost
{
    public static class Program
    {
        /// <summary>
        /// The assemblies whose modules make up the client.
        /// </summary>
        public static readonly Assembly[] ModuleAssemblies =
        {
            typeof(SharedModule).Assembly,
            typeof(StorageConfigurationService).Assembly,
            typeof(SqliteDatabaseProvider).Assembly,
            typeof(ClientStorageModule).Assembly,
            typeof(LocalStoreWritingModule).Assembly,
        };

        /// <summary>
        /// The settings the command line may give; database.password opens a store that the migrator
        /// keyed with the old database's password; TrackerEventFile holds the tracker's events, and
        /// tracking.localStore.maxLogSize (MB) turns on the local-store log.
        /// </summary>
        private static readonly string[] SettingNames = { "DatabaseDirectory", "TempDirectory", "database.password",
            "TrackerEventFile", "tracking.localStore.maxLogSize" };

        /// <summary>
        /// The startup services the client starts, in this order.
        /// </summary>
        public static void AddStartupServices(IStartupServiceRegistry registry)
        {
            registry.AddStorageServices().AddClientServices().Add<SystemEventTrackingService>();
        }

        /// <summary>
        /// The container as the client builds it, on the given settings.
        /// </summary>
        public static IContainer BuildContainer(DynamicSettings settings)
        {
            // The store is SQLite; no setting names another engine.
            StorageConfigurationService.DefaultProviderName = "SQLite";
            IContainer container = null;
            var builder = new ContainerBuilder();
            builder.RegisterInstance(new GlobalAppSettings(new MemorySettingsSource(settings))).AsSelf().As<IGlobalAppSettingsSnapshot>();
            builder.Register(c => container).As<IContainer>().ExternallyOwned();
            builder.RegisterAssemblyModules(ModuleAssemblies);
            builder.RegisterInstance(new JsonLinesEventTracker(settings.Get<string>("TrackerEventFile"))).As<IEventTracker>();
            builder.RegisterType<AggregateTimelineCommandGenerator>().SingleInstance();
            container = builder.Build();
            return container;
        }

        private static async Task<int> Main(string[] args)
        {
            var settings = new DynamicSettings();
            foreach (var arg in args)
            {
                var name = SettingNames.FirstOrDefault(n => arg.StartsWith(n + "=", StringComparison.OrdinalIgnoreCase));
                if (name == null || arg.Length == name.Length + 1)
                {
                    Console.WriteLine($"Unknown or invalid argument '{arg}'. Arguments: {string.Join("=..., ", SettingNames)}=...");
                    return 1;
                }
                settings = settings.Set(name, arg.Substring(name.Length + 1));
            }

            // The database folder is made when it does not exist yet, as the client makes its own.
            Directory.CreateDirectory(new GlobalAppSettingsSnapshot(settings).DatabaseDirectory);

            var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };

            using (var container = BuildContainer(settings))
            {
                var controller = container.Resolve<StartupServiceController>();
                AddStartupServices(container.Resolve<IStartupServiceRegistry>());
                try
                {
                    var result = await controller.ExecuteAsync(stop.Token).ConfigureAwait(false);
                    if (result != StartupServiceStartResult.Success)
                    {
                        Console.WriteLine("The client did not start: " + result);
                        return 1;
                    }
                    Console.WriteLine("Client started; Ctrl+C or the end of input stops it.");
                    var endOfInput = Task.Run(() =>
                    {
                        while (Console.ReadLine() != null)
                        {
                        }
                    });
                    await Task.WhenAny(endOfInput, Task.Delay(Timeout.Infinite, stop.Token)).ConfigureAwait(false);
                    return 0;
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    Console.WriteLine("Start cancelled.");
                    return 1;
                }
                finally
                {
                    await controller.StopAsync(TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);
                    Console.WriteLine("Client stopped.");
                }
            }
        }
    }
}
