/*
 * Provides SQLite-specific operations: reading and rewriting the Data Source of connection
 * strings, creating database files, opening connections with an optional password, and classifying
 * SQLite errors. Relative Data Source paths are resolved against the data directory from the app
 * settings snapshot. Opening delegates to the SqliteConnection OpenAsync extension, with the
 * password check turned off.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Data.Sqlite;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Sqlite
{
    public class SqliteDatabaseProvider : ISqliteDatabaseProvider
    {
        readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

        public SqliteDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
        }

        /// <summary>
        /// Returns the Data Source as an absolute path, resolving a relative one against the data
        /// directory.
        /// </summary>
        public string GetDatabasePath(string connectionString)
        {
            var connectionStringBuilder = new SqliteConnectionStringBuilder(connectionString);
            return GetAbsoluteDataPath(_appSettingsSnapshot, connectionStringBuilder.DataSource);
        }

        /// <summary>
        /// Only the Data Source is replaced; every other connection string option is kept, and the
        /// rest of the connection info is carried over by WithConnectionString.
        /// </summary>
        public SqlConnectionInfo GetConnectionInfoWithNewPath(SqlConnectionInfo connectionInfo, string newPath)
        {
            var connectionStringBuilder = new SqliteConnectionStringBuilder(connectionInfo.ConnectionString);
            connectionStringBuilder.DataSource = GetAbsoluteDataPath(_appSettingsSnapshot, newPath);

            return connectionInfo.WithConnectionString(connectionStringBuilder.ConnectionString);
        }

        /// <summary>
        /// The connection string has no Mode, so Microsoft.Data.Sqlite's default read-write-create
        /// mode makes the file if it is missing; the connection is closed right after opening.
        /// </summary>
        public void CreateDatabase(string databasePath)
        {
            var sb = new SqliteConnectionStringBuilder
            {
                DataSource = GetAbsoluteDataPath(_appSettingsSnapshot, databasePath)
            };

            using (var connection = new SqliteConnection(sb.ConnectionString))
            {
                connection.Open();
            }
        }

        public DbConnection CreateConnection(string connectionString)
        {
            var sb = new SqliteConnectionStringBuilder(connectionString);
            // In memory mode, Data Source is a name rather than a file, so it is left unresolved;
            // for example, Data Source=shared;Mode=Memory stays as it is.
            if (sb.Mode != SqliteOpenMode.Memory)
                sb.DataSource = GetAbsoluteDataPath(_appSettingsSnapshot, sb.DataSource);

            return new SqliteConnection(sb.ConnectionString);
        }

        public async Task<DbConnection> OpenAsync(DbConnection connection, string password, CancellationToken cancellationToken)
        {
            // The cast throws if the connection is not a SqliteConnection; because checkPassword
            // is false, a wrong key is not detected here and only fails on the first read.
            await ((SqliteConnection)connection).OpenAsync(password, false, cancellationToken)
                                                .ConfigureAwait(false);

            return connection;
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            if (ex is SqliteException sqliteException)
            {
                // Only these two SqliteErrorCode values are mapped; any other SqliteException, and
                // any other exception type, yields null.
                if (sqliteException.SqliteErrorCode == 19)
                    return SqlDatabaseExceptionType.Constraint;

                if (sqliteException.SqliteErrorCode == 8)
                    return SqlDatabaseExceptionType.ReadOnly;
            }

            return null;
        }

        /// <summary>
        /// Null and rooted paths are returned unchanged; for example, Core.db with data directory
        /// C:\Data becomes C:\Data\Core.db.
        /// </summary>
        string GetAbsoluteDataPath(IGlobalAppSettingsSnapshot snapshot, string path)
        {
            if (path != null && !Path.IsPathRooted(path))
                return Path.Combine(snapshot.DataDir(), path);

            return path;
        }
    }
}
