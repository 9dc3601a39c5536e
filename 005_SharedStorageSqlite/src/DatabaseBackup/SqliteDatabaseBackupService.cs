/*
 * Makes backup copies of two SQLite database files, the core document database and the reports
 * database, with one async lock so only one backup runs at a time. While the optional connection
 * pool controller is paused, each requested file is copied into the temp folder under a random
 * name. After the pool resumes, each copy is moved to its destination path. A null destination
 * path skips that database: no temp copy is made, and the move step returns on a null source.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Database;
using Microsoft.Data.Sqlite;
using Shared.Storage.DatabaseBackup;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Reporting.ActivityReport;

namespace Shared.Storage.Sqlite.DatabaseBackup
{
	public class SqliteDatabaseBackupService : ISqliteDatabaseBackupService
	{
		private readonly SqliteDocumentDatabaseConnectionInfoProvider _documentDatabaseConnectionInfoProvider;
		private readonly SqliteActivityReportDatabaseProvider _activityReportDatabaseProvider;
		private readonly IDbConnectionPoolController _dbConnectionPoolController;
		/// <summary>
		/// Held for the whole of BackupAsync, so two backups never copy or move files at the same
		/// time.
		/// </summary>
		private readonly AsyncLock _backupLock;

		public SqliteDatabaseBackupService(
			SqliteDocumentDatabaseConnectionInfoProvider documentDatabaseConnectionInfoProvider,
			SqliteActivityReportDatabaseProvider activityReportDatabaseProvider,
			IDbConnectionPoolController dbConnectionPoolController = null)
		{
			_documentDatabaseConnectionInfoProvider = documentDatabaseConnectionInfoProvider;
			_activityReportDatabaseProvider = activityReportDatabaseProvider;
			_dbConnectionPoolController = dbConnectionPoolController;
			_backupLock = new AsyncLock();
		}

		public async Task BackupAsync(
			string coreDatabaseBackupPath,
			string reportDatabaseBackupPath,
			string tempPath,
			bool overwriteOld,
			string password,
			CancellationToken cancellationToken)
		{
			using (await _backupLock.LockAsync(cancellationToken).ConfigureAwait(false))
			{
				string tempReportDatabasePath = null;
				string tempCoreDatabasePath = null;

				try
				{
					// Pausing the pool before copying stops pooled connections from writing to a
					// file while it is copied; the controller is optional and may be null.
					if (_dbConnectionPoolController != null)
					{
						await _dbConnectionPoolController.PauseAsync(cancellationToken).ConfigureAwait(false);
					}

					if (reportDatabaseBackupPath != null)
					{
						var reportDatabaseFilePath = GetDatabaseFilePath(_activityReportDatabaseProvider.ConnectionInfo);
						tempReportDatabasePath = CopyDatabaseFileToTemp(reportDatabaseFilePath, Path.GetFullPath(Path.Combine(tempPath, Path.GetRandomFileName())), tempPath);
					}

					if (coreDatabaseBackupPath != null)
					{
						var coreDatabaseFilePath = GetDatabaseFilePath(_documentDatabaseConnectionInfoProvider.ConnectionInfo);
						tempCoreDatabasePath = CopyDatabaseFileToTemp(coreDatabaseFilePath, Path.GetFullPath(Path.Combine(tempPath, Path.GetRandomFileName())), tempPath);
					}
				}
				finally
				{
					// The moves run in finally, after resuming, so a copy that finished before a
					// later exception is still moved to its destination.
					_dbConnectionPoolController?.Resume();

					MoveFileToBackupDestination(tempReportDatabasePath, reportDatabaseBackupPath, overwriteOld);
					MoveFileToBackupDestination(tempCoreDatabasePath, coreDatabaseBackupPath, overwriteOld);
				}
			}
		}

		/// <summary>
		/// Does nothing for a null source. When overwrite is false and the destination already
		/// exists, File.Move throws.
		/// </summary>
		internal static void MoveFileToBackupDestination(string sourceFileName, string destFileName, bool overwrite)
		{
			if (sourceFileName == null)
			{
				return;
			}

			if (overwrite && File.Exists(destFileName))
			{
				File.Delete(destFileName);
			}

			File.Move(sourceFileName, destFileName);
		}

		private static string CopyDatabaseFileToTemp(string databaseFilePath, string tempBackupPath, string tempPath)
		{
			Directory.CreateDirectory(tempPath);

			// Overwrites any file already at the random temp name.
			File.Copy(databaseFilePath, tempBackupPath, true);
			return tempBackupPath;
		}

		internal static string GetDatabaseFilePath(SqlConnectionInfo connectionInfo)
		{
			// The file path is the Data Source of the connection string; a missing file raises
			// FileNotFoundException, which ends the backup before any copy is made for that
			// database.
			var databaseFilePath = new SqliteConnectionStringBuilder(connectionInfo.ConnectionString).DataSource;

			if (!File.Exists(databaseFilePath))
			{
				throw new FileNotFoundException(databaseFilePath);
			}

			return databaseFilePath;
		}
	}
}
