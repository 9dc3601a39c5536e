/*
 * Declares a per-database updater. It exposes its provider and name, checks the version against a
 * given provider, brings the database up to date, records last use, and takes or releases a lock.
 */
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdater
    {
        IDatabaseUpdaterProvider Provider { get; }

        string DatabaseName { get; }

        /// <summary>
        /// Returns UpgradeNotNeeded, UpgradeNeeded or IncompatibleVersion.
        /// </summary>
        DatabaseVersionCheckResult CheckDatabaseVersion(IDatabaseUpdaterProvider provider);

        Task EnsureDatabaseUpdatedAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken);

        Task SetLastUseAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken);

        Task<bool> LockDatabaseAsync(CancellationToken cancellationToken);

        Task UnlockDatabaseAsync(CancellationToken cancellationToken);
    }
}
