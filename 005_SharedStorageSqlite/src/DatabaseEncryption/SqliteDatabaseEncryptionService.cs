using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Database;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Data.Sqlite;
using Shared.Storage.DatabaseEncryption;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Reporting.ActivityReport;
using static System.String;

namespace Shared.Storage.Sqlite.DatabaseEncryption
{
	public class SqliteDatabaseEncryptionService : ISqliteDatabaseEncryptionService
	{
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly SqliteActivityReportDatabaseProvider _sqlActivityReportDatabaseProvider;
		private readonly SqliteDocumentDatabaseConnectionInfoProvider _sqlDocumentDatabaseConnectionInfoProvider;
		private readonly ISqliteConnectionStringFactory _connectionStringFactory;

		public SqliteDatabaseEncryptionService(
			IGlobalAppSettingsSnapshot appSettingsSnapshot,
			SqliteActivityReportDatabaseProvider sqlActivityReportDatabaseProvider,
			SqliteDocumentDatabaseConnectionInfoProvider sqlDocumentDatabaseConnectionInfoProvider,
			ISqliteConnectionStringFactory connectionStringFactory)
		{
			_appSettingsSnapshot = appSettingsSnapshot;
			_sqlActivityReportDatabaseProvider = sqlActivityReportDatabaseProvider;
			_sqlDocumentDatabaseConnectionInfoProvider = sqlDocumentDatabaseConnectionInfoProvider;
			_connectionStringFactory = connectionStringFactory;
		}

		public async Task<bool> CheckPasswordAsync(string password, CancellationToken cancellationToken)
		{
			var connectionInfo = _sqlDocumentDatabaseConnectionInfoProvider.ConnectionInfoWithPassword(password);

			// If there is no file yet there is nothing to check against, so any password is
			// accepted.
			if (!File.Exists(new SqliteConnectionStringBuilder(connectionInfo.ConnectionString).DataSource))
			{
				return true;
			}

			using (var connection = new SqliteConnection(connectionInfo.ConnectionString))
			{
				try
				{
					await connection.OpenAsync(connectionInfo.Password, true, cancellationToken).ConfigureAwait(false);

					return true;
				}
				catch (SqliteException ex) when (ex.SqliteErrorCode == 26)
				{
					// SQLite error 26 (SQLITE_NOTADB) is what opening an encrypted file with the
					// wrong key produces, so it counts as a wrong password; any other failure is
					// logged and rethrown.
					return false;
				}
				catch (System.Exception ex)
				{
					ApplicationLog.WriteError(ex);
					throw;
				}
			}
		}

		public async Task EncryptAsync(string newPassword, string oldPassword, bool encryptCoreDatabase, bool encryptReportsDatabase, CancellationToken cancellationToken)
		{
			// The core database is handled before the reports one, so if the core step throws, the
			// reports database is left unchanged.
			try
			{
				if (encryptCoreDatabase)
				{
					ApplicationLog.WriteInfo("Setting password for core database.");
					await EncryptCoreDatabaseAsync(newPassword, oldPassword, cancellationToken).ConfigureAwait(false);
				}
				else
				{
					ApplicationLog.WriteInfo("Setting password for core database skipped.");
				}

				if (encryptReportsDatabase)
				{
					ApplicationLog.WriteInfo("Setting password for reports database.");
					await EncryptReportsDatabaseAsync(newPassword, oldPassword, cancellationToken).ConfigureAwait(false);
				}
				else
				{
					ApplicationLog.WriteInfo("Setting password for reports database skipped.");
				}
			}
			catch (System.Exception ex)
			{
				ApplicationLog.WriteError(ex);
				throw;
			}
		}

		private async Task EncryptCoreDatabaseAsync(string newPassword, string oldPassword, CancellationToken cancellationToken)
		{
			await EncryptDatabaseAsync(newPassword, _sqlDocumentDatabaseConnectionInfoProvider.ConnectionInfo.WithPassword(oldPassword), cancellationToken).ConfigureAwait(false);
		}

		private async Task EncryptReportsDatabaseAsync(string newPassword, string oldPassword, CancellationToken cancellationToken)
		{
			await EncryptDatabaseAsync(newPassword, _sqlActivityReportDatabaseProvider.ConnectionInfo.WithPassword(oldPassword), cancellationToken).ConfigureAwait(false);
		}

		private Task EncryptDatabaseAsync(string newPassword, Shared.Storage.DocumentDb.Sql.SqlConnectionInfo connectionInfo, CancellationToken cancellationToken)
		{
			return SetPasswordAsync(connectionInfo, _appSettingsSnapshot.TempDir(), newPassword, cancellationToken);
		}

		private async Task SetPasswordAsync(Shared.Storage.DocumentDb.Sql.SqlConnectionInfo connectionInfo, string tempDir, string newPassword, CancellationToken cancellationToken)
		{
			var sqliteConnectionStringBuilder = new SqliteConnectionStringBuilder(connectionInfo.ConnectionString);
			var databasePath = sqliteConnectionStringBuilder.DataSource;

			var oldPassword = connectionInfo.Password;

			// Empty and null are treated alike, so "" means no password; for example, an old ""
			// and a new null both become null and count as equal.
			oldPassword = oldPassword == Empty ? null : oldPassword;
			newPassword = newPassword == Empty ? null : newPassword;

			using (var connection = new SqliteConnection(connectionInfo.ConnectionString))
			{
				// Opening with the old password comes first, so a wrong old password fails here
				// even when nothing would change.
				await connection.OpenAsync(connectionInfo.Password, true, cancellationToken).ConfigureAwait(false);

				// When the passwords are equal the database is opened but left untouched.
				if (oldPassword == newPassword)
				{
					return;
				}

				// The connection quotes the new password before it is put into SQL; a null
				// password is quoted as an empty string.
				var quotedNewPassword = await connection.QuoteAsync(newPassword ?? string.Empty, cancellationToken).ConfigureAwait(false);

				// SQLCipher's rekey only changes an existing key, so turning encryption on or off
				// goes through sqlcipher_export into an attached database instead.
				if (oldPassword == null || newPassword == null)
				{
					var tempDbPath = Path.Combine(tempDir, PathGenerator.GetNextFreeFilePath(Path.GetFileName(databasePath), ".pwdtemp"));

					try
					{
						await CreateEmptyDatabaseAsync(tempDbPath, newPassword, cancellationToken).ConfigureAwait(false);

						// Single quotes in the temp path are doubled so the path stays a single
						// SQL string literal.
						await connection.ExecuteNonQueryAsync($"attach database '{tempDbPath.Replace("'", "''")}' AS tempx key {quotedNewPassword}", cancellationToken: cancellationToken).ConfigureAwait(false);

						connection.ExecuteNonQueryAsync("PRAGMA tempx.cipher_compatibility = 3").Wait();

						// Copies the schema and data of the open database into the attached one,
						// which carries the new key.
						await connection.ExecuteNonQueryAsync("select sqlcipher_export('tempx')", cancellationToken: cancellationToken).ConfigureAwait(false);

						await connection.ExecuteNonQueryAsync("detach database tempx", cancellationToken: cancellationToken).ConfigureAwait(false);

						// The connection is closed before the swap so the original file is not
						// held open while it is moved.
						connection.Close();

						ReplaceFile(databasePath, tempDbPath, tempDir);
					}
					finally
					{
						// After a successful swap the temp file has become the database file, so
						// this only deletes a file left over from a failed step.
						if (File.Exists(tempDbPath))
						{
							File.Delete(tempDbPath);
						}
					}
				}
				else
				{
					await connection.ExecuteNonQueryAsync("PRAGMA rekey = " + quotedNewPassword, cancellationToken: cancellationToken).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Throws rather than reuse an existing path. Opening with the create flag set creates the
		/// new file, keyed with the given password.
		/// </summary>
		private async Task<string> CreateEmptyDatabaseAsync(string path, string password, CancellationToken cancellationToken)
		{
			if (File.Exists(path))
			{
				throw new System.InvalidOperationException($"File {path} already exists.");
			}

			using (var connection = new SqliteConnection(_connectionStringFactory.CreateConnectionString(path, password, true)))
			{
				await connection.OpenAsync(password, true, cancellationToken).ConfigureAwait(false);
			}

			return path;
		}

		/// <summary>
		/// Moves the original aside to a free temp name, moves the replacement into place, and only
		/// then deletes the set-aside copy. If the second move fails, the original is moved back
		/// and the error is rethrown.
		/// </summary>
		private void ReplaceFile(string path, string replaceWithPath, string tempDir)
		{
			var tempFile = Path.Combine(tempDir, PathGenerator.GetNextFreeFilePath(Path.GetFileName(path), ".replacetemp"));

			File.Move(path, tempFile);

			try
			{
				File.Move(replaceWithPath, path);
			}
			catch 
			{
				File.Move(tempFile, path);
				throw;
			}

			File.Delete(tempFile);
		}
	}
}
