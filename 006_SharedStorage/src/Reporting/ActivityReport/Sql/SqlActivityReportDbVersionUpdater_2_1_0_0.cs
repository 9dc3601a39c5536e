/*
 * Upgrades an activity report database to version 2.1.0.0. A derived class supplies UpgradeScript
 * and CreateGetScript. Upgrade runs the script, then Patch rewrites UpperKey in Ar_CommonGroup and
 * in Ar_CommonGroupList, and the version is then recorded through the setDatabaseVersion callback.
 * The queryable must be an IDatabaseTransaction, because the batch updates are cast to it.
 */
using System;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public abstract class SqlActivityReportDbVersionUpdater_2_1_0_0 : ISqlDatabaseVersionUpdater
    {
        protected string UpgradeScript { get; set; }

        /// <summary>
        /// Receives the batch limit and the table name, and returns the select that reads CommonId
        /// and the key, using a LastCommonId parameter.
        /// </summary>
        protected Func<int, string, string> CreateGetScript { get; set; }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            // A non-transactional queryable is rejected before any script runs, because PatchTable
            // casts it to IDatabaseTransaction.
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }
            queryable.ExecuteScriptAsync(UpgradeScript, CancellationToken.None).Wait();
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            PatchTable(queryable, "Ar_CommonGroup");
            PatchTable(queryable, "Ar_CommonGroupList");
        }

        private void PatchTable(IDatabaseQueryable queryable, string tableName)
        {
            var transactional = (IDatabaseTransaction)queryable;
            var lastCommonId = 0;
            var limit = 1000;
            do
            {
                var batch = queryable
                    .EnumerateValues(CreateGetScript(limit, tableName), new DbQueryParameter("LastCommonId", lastCommonId))
                    .Select(row => new
                    {
                        CommonId = row[0].AsInt32(),
                        Key = row[1].AsString()
                    })
                    .ToArray();
                // Each row becomes one update whose parameter names carry its index, such as
                // UpperKey0 and CommonId0, so the whole batch goes in a single call.
                var cmds = batch.Select((b, i) => DbQuery.Create($"update {tableName} set UpperKey = @UpperKey{i} where CommonId = @CommonId{i}",
                    new DbQueryParameter($"UpperKey{i}", b.Key.ToUpperKey()),
                    new DbQueryParameter($"CommonId{i}", b.CommonId)
                ));
                transactional.ExecuteNonQueryAsync(cmds, CancellationToken.None).Wait();
                // A full batch passes its last CommonId back as LastCommonId, and a short batch
                // ends the loop. With 2500 rows the batches are 1000, 1000 and 500. With exactly
                // 1000 rows a second, empty batch stops it, and Last() is never reached on an
                // empty array.
                lastCommonId = batch.Length < limit ? 0 : batch.Last().CommonId;
            } while (lastCommonId > 0);
        }

        public Version Version { get; } = new Version(2, 1, 0, 0);

        public bool ContainsPatch { get; } = true;
    }
}
