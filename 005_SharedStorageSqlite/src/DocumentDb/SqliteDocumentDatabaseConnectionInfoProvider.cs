/*
 * Supplies SQLite connection info for the core database file ManicTimeCore.db, built from the app
 * settings snapshot and the connection string factory.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Sqlite.DocumentDb
{
    public class
        SqliteDocumentDatabaseConnectionInfoProvider : ISqlDocumentDatabaseConnectionInfoProvider
    {
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly ISqliteConnectionStringFactory _connectionStringFactory;

        public SqlConnectionInfo ConnectionInfo { get; }

        public SqliteDocumentDatabaseConnectionInfoProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot,
            ISqliteConnectionStringFactory connectionStringFactory)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
            _connectionStringFactory = connectionStringFactory;
            // Built once here with a null password and kept for the object's lifetime;
            // ConnectionInfoWithPassword instead builds fresh info on every call from the same
            // settings, database type and file name.
            ConnectionInfo =
                appSettingsSnapshot.GetSqliteConnectionString(connectionStringFactory,
                    DatabaseTypes.Core, "ManicTimeCore.db", null);
        }

        public SqlConnectionInfo ConnectionInfoWithPassword(string password)
        {
            return _appSettingsSnapshot.GetSqliteConnectionString(_connectionStringFactory,
                DatabaseTypes.Core, "ManicTimeCore.db", password);
        }
    }
}
