/*
 * Declares the low-level operations an updater runs against one database. These cover opening
 * connections and closing the pool, and starting and committing an update transaction. They also
 * cover existence and error checks, creation, and making a temporary backup provider that can be
 * switched in. Version checks and upgrader selection work from the latest version row, the
 * last-use row and the available updaters.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdaterProvider
    {
        string DatabaseKey { get; }

        string DatabaseName { get; }

        IDatabaseConnection OpenConnection();

        Task CloseConnectionPoolAsync(CancellationToken cancellationToken);

        IDatabaseTransaction StartUpdate();

        void CommitUpdate(IDatabaseQueryable queryable);

        bool DatabaseExists();

        string CheckDatabaseForErrors();

        void CreateDatabase();

        IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup();

        void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup);

        DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters);

        ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters);
    }
}
