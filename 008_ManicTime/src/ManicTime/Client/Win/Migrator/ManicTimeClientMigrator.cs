/*
 * Configures and starts the console migrator. An Autofac module sets up the migration databases
 * and services with their lifetimes, and a settings source forces the installation directory as
 * the default whenever settings are updated. Main hooks assembly resolution for one log4net
 * identity, routes Ctrl+C into a cancellation token, blocks on RunAsync and optionally pauses
 * before returning its exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Shared.Storage.AppSettings;
using Shared.Storage.DocumentDb;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using Shared.Storage.Timesheets;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace ManicTime.Client.Win.Migrator
{
    /// <summary>
    /// Defines Autofac registrations for migrator core and command classes.
    /// </summary>
    public class MigratorModule : Autofac.Module
    {
        /// <summary>
        /// Initializes instance of <see cref="T:ManicTime.Client.Win.Migrator.MigratorModule" />.
        /// </summary>
        public MigratorModule()
        {
        }

        /// <summary>
        /// Performs registrations.
        /// </summary>
        /// <param name="builder">Container builder.</param>
        protected override void Load(ContainerBuilder builder)
        {
            // One controller per container, shared by every resolve.
            builder.RegisterType<ApplicationController>().SingleInstance();
            // The delegate runs on every resolve, so the snapshot is whatever object
            // GlobalAppSettings currently resolves to under its own registration.
            builder.Register<IGlobalAppSettingsSnapshot>(
                ctx => ctx.Resolve<GlobalAppSettings>()
            );
            // Built by hand from the SQLite provider and sequence, and shared within a lifetime
            // scope so the databases resolved in one scope work against the same document database
            // instance.
            builder.Register<SqlDocumentDatabase>(
                ctx => new SqlDocumentDatabase(
                    ctx.Resolve<SqliteDocumentDatabaseProvider>(),
                    ctx.Resolve<SqliteSequence>()
                )).InstancePerLifetimeScope();
            // Each lifetime scope gets its own database objects, while resolves inside one scope
            // share them.
            builder.RegisterType<TargetCoreDatabase>().InstancePerLifetimeScope();
            builder.RegisterType<StatisticsDatabase>().InstancePerLifetimeScope();
            builder.RegisterType<TimesheetDatabase>().InstancePerLifetimeScope();
            builder.RegisterType<SettingsDatabase>().InstancePerLifetimeScope();
            builder.RegisterType<LastActiveTagDatabase>().InstancePerLifetimeScope();
            builder.RegisterType<RecentSearchesDatabase>().InstancePerLifetimeScope();
            builder.RegisterType<QuickBooksSettingsDatabase>().InstancePerLifetimeScope();
            builder.RegisterType<TagSourceInstanceDatabase>().InstancePerLifetimeScope();
            builder.RegisterType<TagCombinationListDatabase>().InstancePerLifetimeScope();
            // Exposed only as IStringConverter, so resolving ProtectedSettingsStore by its own
            // type is not registered here.
            builder.RegisterType<ProtectedSettingsStore>().As<IStringConverter>();
            // One progress reporter for the whole container, so every scope reports to the same
            // object.
            builder.RegisterType<ProgressReport>().SingleInstance();
        }
    }
}

namespace ManicTime.Client.Win.Migrator
{
    /// <summary>
    /// Updates dynamic settings, forcing the installation directory as default.
    /// </summary>
    public class MigratorSettingsSource : MemorySettingsSource, IDynamicSettingsSourceUpdater
    {
        public MigratorSettingsSource(DynamicSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Updates settings.
        /// </summary>
        /// <param name="settings">
        /// Settings. Also has the result because it's a reference type.
        /// </param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task.</returns>
        public Task UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken)
        {
            // The settings object is changed in place; callers see the result through the same
            // reference.
            ForceInstallationDirectoryAsDefault(settings);
            // The work is synchronous, so an already completed task is returned.
            return Task.FromResult(false);
        }
    }
}

internal partial class Program
{
    /// <summary>
    /// Started during static initialization, so the elapsed time printed on exit covers almost the
    /// whole run.
    /// </summary>
    private static readonly Stopwatch Stopwatch = Stopwatch.StartNew();

    private static bool pauseOnExit;

    private static int Main(string[] args)
    {
        // Hooked before any other work, so it is in place before the runtime first fails to find
        // log4net.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        CancellationTokenSource cancellationSource = new CancellationTokenSource();
        Console.CancelKeyPress += (sender, e) =>
        {
            // Setting Cancel keeps the process from being killed; the token lets RunAsync stop and
            // still return an exit code.
            e.Cancel = true;
            cancellationSource.Cancel();
        };

        // Blocks until RunAsync finishes; a fault surfaces here wrapped in an AggregateException.
        int exitCode = RunAsync(args, cancellationSource.Token).Result;

        // Keeps the console open so the timing and exit code can be read before the window closes.
        if (pauseOnExit)
        {
            MigrationTimer.PrintElapsed(() => Stopwatch.Elapsed);
            ConsoleOutput.WriteLine(exitCode.ToString());
            Console.ReadLine();
        }

        return exitCode;
    }

    private static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
    {
        try
        {
            // Only this exact full name is handled; any other name returns null and the runtime's
            // normal lookup result stands.
            if (string.Equals(e.Name, "log4net, Version=1.2.10.0, Culture=neutral, PublicKeyToken=669e0ddf0bb1aa2a"))
            {
                return LoadResolvedAssembly();
            }
            return null;
        }
        catch (Exception ex)
        {
            // RequestingAssembly can be null, and then the message shows an empty name.
            string requestingAssemblyName = e.RequestingAssembly?.FullName;
            string message = string.Format("Failed to resolve {0} (requesting {1}): {2}", new object[]
            {
                e.Name,
                requestingAssemblyName,
                ex
            });
            Console.Error.WriteLine(message);
            // Returning null makes the load fail normally instead of letting an exception escape
            // the event handler.
            return null;
        }
    }

    private static Assembly LoadResolvedAssembly()
    {
        // The path is relative to the executable's folder, so launching from another working
        // directory still finds the file.
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string fileName = "log4net.dll";
        FileInfo fileInfo = new FileInfo(Path.Combine(baseDirectory, fileName));
        if (!fileInfo.Exists)
        {
            // This exception is caught in ResolveAssembly, written to standard error, and the
            // resolve returns null.
            throw new FileNotFoundException(fileInfo.FullName);
        }
        // A file reported as blocked is unblocked before it is loaded.
        if (AssemblyFileUnblocker.IsBlocked(fileInfo.FullName))
        {
            AssemblyFileUnblocker.Unblock(fileInfo.FullName);
        }
        return Assembly.LoadFrom(fileInfo.FullName);
    }
}
