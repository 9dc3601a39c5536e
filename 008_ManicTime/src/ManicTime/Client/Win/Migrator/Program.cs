using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using ManicTime.Client.Win.Migrator;
using ManicTime.Client.Win.Migrator.CommandLineParsing;
using ManicTime.Client.Win.Migrator.Infrastructure;
using ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Shared.Storage;
using Shared.Storage.Sqlite;

internal partial class Program
{
    /// <summary>
    /// Reads the command line, builds the container from the framework, storage, SQLite and
    /// migrator assemblies, and runs the application controller. A failure or a cancellation is
    /// written as a JSON error line and gives exit code 1.
    /// </summary>
    private static async Task<int> RunAsync(string[] args, CancellationToken cancellationToken)
    {
        try
        {
            var commandLine = CommandLineParser.Parse(args);
            pauseOnExit = commandLine.PauseOnExit;

            // The new store is SQLite; no setting names another engine.
            StorageConfigurationService.DefaultProviderName = "SQLite";

            var serviceLocator = new ApplicationConfigurator()
                .WithAssembly(typeof(SharedModule).Assembly)
                .WithAssembly(typeof(StorageConfigurationService).Assembly)
                .WithAssembly(typeof(SqliteDatabaseProvider).Assembly)
                .WithAssembly(typeof(MigratorModule).Assembly)
                .WithInstance(commandLine)
                .WithInstance(new GlobalAppSettings(new MigratorSettingsSource(commandLine.Settings)))
                .Configure();

            return await serviceLocator.GetInstance<ApplicationController>().RunAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException || e.InnerException is OperationCanceledException)
        {
            MigratorConsoleWriter.Write(new ConsoleEntry.Error("Migration cancelled."));
            return 1;
        }
        catch (Exception e)
        {
            MigratorConsoleWriter.Write(new ConsoleEntry.Error(e.ToString()));
            return 1;
        }
    }

    private static class MigrationTimer
    {
        public static void PrintElapsed(Func<TimeSpan> getElapsed)
        {
            ConsoleOutput.WriteLine("Elapsed: " + getElapsed());
        }
    }

    private static class ConsoleOutput
    {
        public static void WriteLine(string text)
        {
            Console.WriteLine(text);
        }
    }

    /// <summary>
    /// Files downloaded on Windows carry a Zone.Identifier stream that marks them as blocked.
    /// </summary>
    private static class AssemblyFileUnblocker
    {
        public static bool IsBlocked(string path)
        {
            return File.Exists(path + ":Zone.Identifier");
        }

        public static void Unblock(string path)
        {
            File.Delete(path + ":Zone.Identifier");
        }
    }
}
