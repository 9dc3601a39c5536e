// The client application's part, played here because its program is not in the repository: it
// builds the container from the parts' Autofac modules, takes Name=Value settings (the stores add
// the settings they hold), starts the storage, client and tracking startup services (the tracker
// publishing the events of the file it is given), shows the screenshot storage and its changes,
// runs until Ctrl+C or the end of standard input, and stops them.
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
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Store;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Storage;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using Shared.ScreenshotStorage.LocalDisk;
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
            typeof(LocalDiskScreenshotStorageServiceProvider).Assembly,
        };

        /// <summary>
        /// The settings the command line may give; database.password opens a store that the migrator
        /// keyed with the old database's password; TrackerEventFile holds the tracker's events, and
        /// tracking.localStore.maxLogSize (MB) turns on the local-store log; ScreenshotDirectory (default
        /// Screenshots in the database folder) and ScreenshotStorageProvider (default LocalDisk) place
        /// the screenshot storage.
        /// </summary>
        private static readonly string[] SettingNames = { "DatabaseDirectory", "TempDirectory", "database.password",
            "TrackerEventFile", "tracking.localStore.maxLogSize", "ScreenshotDirectory", "ScreenshotStorageProvider" };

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
            builder.RegisterInstance(new ScreenshotStore(settings.Get<string>("ScreenshotDirectory")
                ?? Path.Combine(new GlobalAppSettingsSnapshot(settings).DatabaseDirectory, "Screenshots"), false));
            ScreenshotStorageServiceProviderHelper.RegisterServices(builder, ModuleAssemblies, settings.Get<string>("ScreenshotStorageProvider") ?? "LocalDisk");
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
                    var screenshots = container.Resolve<IScreenshotStorageProvider>();
                    await ShowScreenshotStorageAsync(screenshots, container.Resolve<ScreenshotDirectoryBuilder>().BuildRootDirectory()).ConfigureAwait(false);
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
                    container.Resolve<IScreenshotStorageProvider>().StopObservingScreenshotStorageEntityChanges();
                    await controller.StopAsync(TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);
                    Console.WriteLine("Client stopped.");
                }
            }
        }

        /// <summary>
        /// Establishes the screenshot storage, prints what it holds (device, day, file and
        /// size) and then each change its watcher reports.
        /// </summary>
        private static async Task ShowScreenshotStorageAsync(IScreenshotStorageProvider storage, string root)
        {
            await storage.EstablishStorageEnvironmentAsync(null, CancellationToken.None).ConfigureAwait(false);
            Console.WriteLine("Screenshots in " + root + ":");
            // The client's store holds one user's screenshots: no user id is part of its paths.
            foreach (var device in await storage.GetDeviceLevelDirectoriesAsync(0, CancellationToken.None).ConfigureAwait(false))
            {
                var storageId = Path.GetFileName(device);
                foreach (var day in await storage.GetCaptureLevelDirectoriesAsync(null, storageId, CancellationToken.None).ConfigureAwait(false))
                {
                    if (!DateTime.TryParse(Path.GetFileName(day), out var date))
                        continue;
                    foreach (var file in await storage.GetScreenshotLevelFilesAsync(null, storageId, date, CancellationToken.None).ConfigureAwait(false))
                        Console.WriteLine($"  device {storageId}, {date:yyyy-MM-dd}: {Path.GetFileName(file.Path)} ({file.Size} bytes)");
                }
            }
            storage.ObserveScreenshotStorageEntityChanges().Subscribe(c =>
                Console.WriteLine($"Screenshot {c.Change}: " + string.Join(" -> ", new[] { c.OldEntity?.Path, c.NewEntity?.Path }.Where(p => p != null))));
            storage.StartObservingScreenshotStorageEntityChanges(root);
        }
    }
}
