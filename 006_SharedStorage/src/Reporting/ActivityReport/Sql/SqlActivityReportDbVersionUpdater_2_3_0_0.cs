/*
 * Upgrades to version 2.3.0.0. An optional UpgradeScript runs first. Patch then copies each
 * group's Name into the "name" field of its JSON Other column in Ar_Group and runs
 * PatchUpperKeyScript, after which the version is recorded. A derived class provides the three
 * scripts; CreateGetScript takes the batch limit and must read ReportId, GroupId, Name and Other
 * for one report after LastGroupId. Groups are handled report by report, in batches of 1000,
 * through the caller's transaction.
 */
using System;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportDbVersionUpdater_2_3_0_0 : ISqlDatabaseVersionUpdater
    {
        protected Func<int, string> CreateGetScript { get; set; }

        protected string UpgradeScript { get; set; }

        protected string PatchUpperKeyScript { get; set; }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }
            // A null or empty UpgradeScript is skipped, so a subclass may supply only the patch
            // scripts.
            if (!String.IsNullOrEmpty(UpgradeScript))
            {
                queryable.ExecuteScriptAsync(UpgradeScript, CancellationToken.None).Wait();
            }
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            PatchOther(queryable);

            PatchUpperKey(queryable);
        }

        private void PatchOther(IDatabaseQueryable queryable)
        {
            var transactional = (IDatabaseTransaction)queryable;
            var limit = 1000;
            // Report ids are read once up front, so paging runs on GroupId within a single report.
            var reportIds = queryable
                .EnumerateValues("select distinct ReportId from Ar_Group")
                .Select(row => row[0].AsInt32())
                .ToArray();
            foreach (var reportId in reportIds)
            {
                var lastGroupId = 0;
                do
                {
                    // Other is parsed into an ExpandoObject, so its existing fields are carried
                    // through and serialized back along with the "name" entry.
                    var batch = queryable.EnumerateValues(CreateGetScript(limit), new DbQueryParameter("ReportId", reportId), new DbQueryParameter("LastGroupId", lastGroupId))
                        .Select(row => new
                        {
                            ReportId = row[0].AsInt32(),
                            GroupId = row[1].AsInt32(),
                            Name = row[2].AsString(),
                            Other = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(row[3].AsString())
                        })
                        .ToArray();
                    // Each row becomes one update whose parameter names carry the row index, for
                    // example Other0, ReportId0 and GroupId0 for the first row, so the batch runs
                    // in one call.
                    var cmds = batch.Select((b, i) => DbQuery.Create(
                        $"update Ar_Group set Other = @Other{i} where ReportId=@ReportId{i} and GroupId=@GroupId{i}",
                        new DbQueryParameter($"ReportId{i}", b.ReportId),
                        new DbQueryParameter($"Other{i}", JsonConvert.SerializeObject(
                            b.Other.AddOrUpdate("name", b.Name)
                        )),
                        new DbQueryParameter($"GroupId{i}", b.GroupId)
                    ));
                    transactional.ExecuteNonQueryAsync(cmds, CancellationToken.None).Wait();
                    // A full batch of 1000 continues from its last GroupId. A shorter batch sets
                    // 0, which ends the loop and moves on to the next report.
                    lastGroupId = batch.Length < limit ? 0 : batch.Last().GroupId;
                } while (lastGroupId > 0);
            }
        }

        /// <summary>
        /// Runs PatchUpperKeyScript as one statement on the transaction, after the Other rewrite in
        /// Patch.
        /// </summary>
        private void PatchUpperKey(IDatabaseQueryable queryable)
        {
            ((IDatabaseTransaction)queryable).ExecuteNonQueryAsync(PatchUpperKeyScript, CancellationToken.None).Wait();
        }

        public Version Version { get; } = new Version(2, 3, 0, 0);

        public bool ContainsPatch { get; } = true;
    }
}
