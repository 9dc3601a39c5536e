using System;
using System.Threading;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportDbVersionUpdater_2_2_0_0 : ISqlDatabaseVersionUpdater
    {
        protected string UpgradeScript { get; set; }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            // The script runs unconditionally, so a subclass must set UpgradeScript before Upgrade
            // is called.
            queryable.ExecuteScriptAsync(UpgradeScript, CancellationToken.None).Wait();
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        /// <summary>
        /// No data fix exists for this version. The method still runs from Upgrade, and
        /// ContainsPatch reports true.
        /// </summary>
        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
        }

        public Version Version { get; } = new Version(2, 2, 0, 0);

        public bool ContainsPatch { get; } = true;
    }
}
