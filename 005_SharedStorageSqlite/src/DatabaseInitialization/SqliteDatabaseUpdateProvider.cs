/*
 * Gives the database upgrade process access to one SQLite file: its path and key, blocking
 * wrappers for opening connections and transactions, an integrity check, file creation, and the
 * backup-and-swap steps around an upgrade. CreateTemporaryDatabaseBackup copies the live file into
 * the temp folder and returns a second provider over that copy, built through the factory. After
 * the upgrade has run on the copy, SwitchDatabaseWithTemporaryBackup moves the live file aside and
 * moves the copy into its place. Version checks are passed on to SqlUpgradeHelper.
 */
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.ConsoleWriting;
using Finkit.ManicTime.Shared.Database;
using Finkit.ManicTime.Shared.Logging;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb.Sql;
using static Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter;
using static System.String;
using File = System.IO.File;

namespace Shared.Storage.Sqlite.DatabaseInitialization
{
	public class SqliteDatabaseUpdateProvider : IDatabaseUpdaterProvider
	{
		private readonly SqliteDatabaseUpdateProviderFactory _providerFactory;
		private readonly TempFileHandler _tempFileHandler;
		private readonly ISqliteDatabaseProvider _provider;
		private readonly SqliteSqlDatabaseProvider _sqlDatabaseProvider;
		private readonly SqliteDatabase _database;
		private readonly SqlConnectionInfo _connectionInfo;

		public string DatabaseKey { get; }
		public string DatabaseName { get; }
		public string DatabasePath { get; }

		public SqliteDatabaseUpdateProvider(
			SqliteDatabaseUpdateProviderFactory providerFactory,
			TempFileHandler tempFileHandler,
			ISqliteDatabaseProvider provider,
			SqliteSqlDatabaseProvider sqlDatabaseProvider,
			SqlConnectionInfo connectionInfo)
		{
			_providerFactory = providerFactory;
			_tempFileHandler = tempFileHandler;
			_provider = provider;
			_sqlDatabaseProvider = sqlDatabaseProvider;
			// Connections for the upgrade come from a non-pooled database built for this
			// connection info.
			_database = sqlDatabaseProvider.GetNonConnectionPooledDatabase(connectionInfo);
			_connectionInfo = connectionInfo;
			DatabasePath = provider.GetDatabasePath(_connectionInfo.ConnectionString);
			// The key contains the connection info's string form; DatabaseName is just the file
			// path.
			DatabaseKey = Format("sqlite:{0}", connectionInfo);
			DatabaseName = DatabasePath;
		}

		public IDatabaseConnection OpenConnection()
		{
			// Blocks on the async open, with no way to cancel.
			return _database.OpenConnectionAsync(CancellationToken.None).Result;
		}

		public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
		{
			return _sqlDatabaseProvider.CloseConnectionPoolAsync(cancellationToken);
		}

		public IDatabaseTransaction StartUpdate()
		{
			return _database.StartTransactionAsync(CancellationToken.None).Result;
		}

		/// <summary>
		/// The queryable must be the transaction returned by StartUpdate; any other type fails the
		/// cast.
		/// </summary>
		public void CommitUpdate(IDatabaseQueryable queryable)
		{
			((SqliteDatabaseTransaction) queryable).Commit();
		}

		/// <summary>
		/// Null when SQLite's quick check finds the file sound; otherwise what it found.
		/// </summary>
		public string CheckDatabaseForErrors()
		{
			using (var connection = OpenConnection())
			{
				var result = connection.ExecuteScalarAsync("PRAGMA quick_check", CancellationToken.None).Result.AsString();
				return result == "ok" ? null : $"Database '{DatabasePath}' is damaged: {result}";
			}
		}

		public virtual bool DatabaseExists()
		{
			return File.Exists(DatabasePath);
		}

		public virtual void CreateDatabase()
		{
			// Throws instead of creating over an existing file.
			if (DatabaseExists())
			{
				throw new System.InvalidOperationException($"Database file '{DatabasePath}' already exists.");
			}

			_provider.CreateDatabase(DatabasePath);
			ApplicationLog.WriteInfo($"Database file '{DatabasePath}' created.");
		}

		public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
		{
			Info("Creating database backup ...");

			// The copy goes in the temp directory, under a free name built from the database file
			// name with ".Upgrade".
			var backup = PathGenerator.GetNextFreeFilePath(_tempFileHandler.GetFullPath(DatabasePath), ".Upgrade");

			_tempFileHandler.EnsureTempDirectoryExists();

			File.Copy(DatabasePath, backup);

			// The returned provider points at the copy, so upgrade work done through it leaves the
			// live file untouched until the switch.
			return _providerFactory.Create(_provider.GetConnectionInfoWithNewPath(_connectionInfo, backup));
		}

		public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
		{
			// Only a provider of this class can be switched in, because its file path is read
			// through a cast.
			var upgraderBackup = ((SqliteDatabaseUpdateProvider) backup).DatabasePath;

			var newFile = PathGenerator.GetNextFreeFilePath(_tempFileHandler.GetFullPath(upgraderBackup), ".Backup");

			// The live file is moved aside, not deleted, and stays there after a successful
			// switch. If moving the copy in fails, the live file is moved back and the error is
			// rethrown.
			File.Move(DatabasePath, newFile);

			try
			{
				File.Move(upgraderBackup, DatabasePath);
			}
			catch (System.Exception ex)
			{
				ApplicationLog.WriteError(ex);
				File.Move(newFile, DatabasePath);
				throw;
			}
		}

		public DatabaseVersionCheckResult CheckDatabaseVersion(
			DatabaseVersionRow latestVersionRow,
			DatabaseLastUseRow lastUseRow,
			ISqlDatabaseVersionUpdater[] updaters)
		{
			return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
		}

		public ISqlDatabaseVersionUpdater[] GetUpgraders(
			DatabaseVersionRow latestVersionRow,
			DatabaseLastUseRow lastUseRow,
			ISqlDatabaseVersionUpdater[] updaters)
		{
			return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
		}
	}
}
