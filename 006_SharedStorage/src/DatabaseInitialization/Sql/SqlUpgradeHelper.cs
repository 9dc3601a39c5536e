/*
 * Decides from the stored version rows whether the SQL schema needs upgrading and which updaters
 * to run. The last updater in the array is treated as the newest.
 */
using System;
using System.Linq;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public static class SqlUpgradeHelper
    {
        /// <summary>
        /// Example: a stored version of 3.2 against a last updater of 2.5 is incompatible. A stored
        /// version of 2.5 with a last use at 2.3 still needs an upgrade if a 2.4 updater contains a
        /// patch.
        /// </summary>
        public static DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            if (latestVersionRow == null)
            {
                return DatabaseVersionCheckResult.UpgradeNeeded;
            }

            if (latestVersionRow.Version.Major > updaters.Last().Version.Major)
            {
                return DatabaseVersionCheckResult.IncompatibleVersion;
            }

            var lastUseVersion = lastUseRow == null ? null : Version.Parse(lastUseRow.Details.DatabaseVersion);
            if (latestVersionRow.Version >= updaters.Last().Version && !updaters.Any(u => lastUseVersion != null && u.Version > lastUseVersion && u.ContainsPatch))
            {
                return DatabaseVersionCheckResult.UpgradeNotNeeded;
            }

            return DatabaseVersionCheckResult.UpgradeNeeded;
        }

        public static ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            // Updaters newer than the last-use version are chosen, or newer than the latest
            // version when there is no last-use row; with neither row, every updater is returned.
            var checkVersion = lastUseRow != null ? Version.Parse(lastUseRow.Details.DatabaseVersion) : latestVersionRow?.Version;
            return updaters.Where(t => checkVersion == null || t.Version > checkVersion).ToArray();
        }
    }
}
