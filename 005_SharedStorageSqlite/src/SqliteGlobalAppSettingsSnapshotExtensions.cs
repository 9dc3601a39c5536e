/*
 * Resolves SQLite connection info for a database type from settings, applying an explicit password
 * when one is given. If settings hold no connection string, one is built for a file in the data
 * directory. That file is named by the type's name setting, or by defaultDatabaseFileName when the
 * setting is absent.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using System.IO;

namespace Shared.Storage.Sqlite
{
    public static class SqliteGlobalAppSettingsSnapshotExtensions
    {
        public static SqlConnectionInfo GetSqliteConnectionString(this IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqliteConnectionStringFactory connectionStringFactory,
                                                                  string databaseType, string defaultDatabaseFileName = "ManicTimeCore.db", string password = null)
        {
            var connectionInfo = appSettingsSnapshot.GetConnectionInfo(null, databaseType);

            // A null password leaves whatever password the settings supplied.
            if (password != null)
                connectionInfo = connectionInfo.WithPassword(password);

            if (connectionInfo.ConnectionString == null)
            {
                var databaseName = appSettingsSnapshot.GetDatabaseSetting(null, databaseType, "name") ?? defaultDatabaseFileName;
                // The password is passed on, but SqliteConnectionStringFactory ignores it, so the
                // key is never placed in the connection string.
                var connectionString = connectionStringFactory.CreateConnectionString(Path.Combine(appSettingsSnapshot.DataDir(), databaseName), password);

                connectionInfo = connectionInfo.WithConnectionString(connectionString);
            }

            return connectionInfo;
        }
    }
}
