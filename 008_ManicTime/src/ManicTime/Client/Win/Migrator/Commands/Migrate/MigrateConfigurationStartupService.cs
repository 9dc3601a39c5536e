/*
 * Prepares and finishes a database migration. StartAsync builds the source and target paths from
 * the settings, checks that the source file exists, verifies its password and registers the
 * migration configuration in the container. It then copies the source to a temporary file with
 * progress reporting and points the storage settings at a new SQLite file in the temp directory.
 * StopAsync relies on the paths StartAsync stored, so StartAsync must run first. If the migration
 * completed, StopAsync swaps the temporary target into place and may delete the source.
 */
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Infrastructure;
using ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Shared.Storage.Sqlite;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
    public class MigrateConfigurationStartupService : IStartupService
    {
        private const string ManicTimeCoreDatabaseFilename = "ManicTimeCore.db";
        private const string ManicTimeSourceDatabaseFilename = "ManicTime.sdf";

        private readonly GlobalAppSettings _appSettings;
        private readonly ISqliteConnectionStringFactory _sqliteConnectionStringFactory;
        private readonly IContainer _container;
        private readonly ProgressReport _progressReport;
        private readonly TempFileHandler _tempFileHandler;

        /// <summary>
        /// These paths are set by StartAsync and read later by StopAsync, so they stay null if
        /// StartAsync never reaches path setup.
        /// </summary>
        private string _sourceDatabasePath;
        private string _tempSourceDatabasePath;
        private string _targetDatabasePath;
        private string _sourceDatabasePassword;
        private string _tempTargetDatabasePath;

        public MigrateConfigurationStartupService(
            GlobalAppSettings appSettings,
            ISqliteConnectionStringFactory sqliteConnectionStringFactory,
            IContainer container,
            ProgressReport progressReport,
            TempFileHandler tempFileHandler)
        {
            _appSettings = appSettings;
            _sqliteConnectionStringFactory = sqliteConnectionStringFactory;
            _container = container;
            _progressReport = progressReport;
            _tempFileHandler = tempFileHandler;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var settingsSnapshot = _appSettings.GetSnapshot();

            // A MigratorSdfDatabasePath setting replaces the default file name. Path.Combine
            // resolves a relative value under DatabaseDirectory and keeps an absolute value as it
            // is.
            var sourceDatabaseFilename = settingsSnapshot["MigratorSdfDatabasePath"]?.ToString() ?? ManicTimeSourceDatabaseFilename;

            _sourceDatabasePath = Path.Combine(settingsSnapshot.DatabaseDirectory, sourceDatabaseFilename);
            _tempSourceDatabasePath = Path.Combine(settingsSnapshot.TempDirectory, GetTempDatabasePath(sourceDatabaseFilename));
            _targetDatabasePath = Path.Combine(settingsSnapshot.DatabaseDirectory, ManicTimeCoreDatabaseFilename);
            _tempTargetDatabasePath = Path.Combine(settingsSnapshot.TempDirectory, GetTempDatabasePath(ManicTimeCoreDatabaseFilename));

            // This is null when the setting is absent, and it is passed on unchanged to the
            // configuration and later to the saved settings.
            _sourceDatabasePassword = settingsSnapshot["MigratorDatabasePassword"]?.ToString();

            if (!File.Exists(_sourceDatabasePath))
            {
                MigratorConsoleWriter.Write(new ConsoleEntry.Error("File does not exist: " + _sourceDatabasePath + ". Exiting."));
                return StartupServiceStartResult.Stop;
            }

            var configuration = new MigrateConfiguration(_sourceDatabasePath, _sourceDatabasePassword);
            MigratorConsoleWriter.Write(new ConsoleEntry.Info("Checking source database."));
            {
                var containerBuilder = new ContainerBuilder();
                containerBuilder.RegisterInstance(configuration);
                // ContainerBuilder.Update adds the configuration to the existing container, so
                // components resolved later can receive it.
                containerBuilder.Update(_container);
            }
            // The password check runs before any copying or settings change.
            VerifySourceDatabase(configuration, cancellationToken);

            using (Profiler.Task("MigratorConfiguration.StartAsync", null))
            {
                // The progress total is the source file's size in bytes. For example, a 10 MB
                // source gives a total of 10,485,760.
                var onProgress = _progressReport.GetReporter(new FileInfo(_sourceDatabasePath).Length, 1.0);

                if (!Directory.Exists(settingsSnapshot.TempDirectory))
                {
                    Directory.CreateDirectory(settingsSnapshot.TempDirectory);
                }

                // The original file stays where it is; only StopAsync may delete it, and only
                // after a completed migration.
                await FileHelper.CopyAsync(_sourceDatabasePath, _tempSourceDatabasePath, true, onProgress, cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // A target left over from an earlier run is removed so the new SQLite store starts
            // from an empty file.
            if (File.Exists(_tempTargetDatabasePath))
            {
                File.Delete(_tempTargetDatabasePath);
            }

            var connectionString = _sqliteConnectionStringFactory.CreateConnectionString(_tempTargetDatabasePath, "", true);

            // The updater is acquired without cancellation, while SaveAsync still honours the
            // caller's token.
            using (var settingsUpdater = await _appSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false))
            {
                settingsUpdater.Set("<storage-setting-key>", "<storage-setting-value>");
                settingsUpdater.Set("<connection-string-setting-key>", connectionString);
                // The names the storage and the migration step read: the new store is opened with
                // the old database's password.
                settingsUpdater.Set("database.connectionString", connectionString);
                settingsUpdater.Set("database.password", _sourceDatabasePassword);
                settingsUpdater.Set("DatabaseConnectionString", connectionString);
                await settingsUpdater.SaveAsync(cancellationToken).ConfigureAwait(false);
            }

            return StartupServiceStartResult.Continue;
        }

        private void VerifySourceDatabase(MigrateConfiguration configuration, CancellationToken cancellationToken)
        {
            new SourceDatabaseReader(configuration.SourceDatabasePath, configuration.DatabasePassword).AssertPassword(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // When the migration did not complete, all files are left as they are and only
            // completion is reported.
            if (MigrationResult.Completed)
            {
                var settings = _appSettings.GetSnapshot();

                MigratorConsoleWriter.Write(new ConsoleEntry.Info("Cleaning up secured copy."));
                if (File.Exists(_targetDatabasePath))
                {
                    // File.Move throws if the destination exists, so the old target must be
                    // deleted first.
                    File.Delete(_targetDatabasePath);
                }
                File.Move(_tempTargetDatabasePath, _targetDatabasePath);

                // The source is deleted only when the default file name was used; a custom
                // MigratorSdfDatabasePath leaves the source file in place.
                if (string.IsNullOrEmpty((string)settings["MigratorSdfDatabasePath"]))
                {
                    MigratorConsoleWriter.Write(new ConsoleEntry.Info("Deleting source database."));
                    File.Delete(_sourceDatabasePath);
                }

                MigratorConsoleWriter.Write(new ConsoleEntry.Info("Done"));
            }

            // Completion is reported on every stop, whether or not the migration finished.
            _progressReport.ReportCompleted();

            return Task.FromResult(true);
        }

        private string GetTempDatabasePath(string sourceDatabasePath)
        {
            // The handler's temp file name gets ".tmp" appended, and StartAsync then combines the
            // result with TempDirectory.
            return _tempFileHandler.CreateTempFile(sourceDatabasePath) + ".tmp";
        }
    }
}
