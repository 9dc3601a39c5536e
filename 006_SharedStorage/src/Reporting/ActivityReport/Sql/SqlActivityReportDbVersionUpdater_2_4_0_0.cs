/*
 * Rebuilds per-hour activity rows in Ar_ActivityByHour as the upgrade step for database version
 * 2.4.0.0. Upgrade runs UpgradeScript if one is set, then Patch, and finally records the new
 * version through the setDatabaseVersion delegate and returns that row. Patch clears table
 * contents and runs a preparatory script. For each report found in Ar_Timeline it then pages
 * through activities in batches, expands each activity's hour span into per-hour rows and
 * bulk-inserts them. The SQL text comes from the protected properties, so what is deleted and read
 * depends on how they are assigned.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using System.Threading;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportDbVersionUpdater_2_4_0_0 :
        ISqlDatabaseVersionUpdater
    {
        public Version Version { get; } = new Version(2, 4, 0, 0);
        public bool ContainsPatch { get; } = true;

        protected string DeleteTableContentsScript { get; set; }
        protected string CreateGetInsertAllSingleHourActivitiesScript { get; set; }
        protected Func<int, string> CreateGetScript { get; set; }
        protected string UpgradeScript { get; set; }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            // Patch casts the queryable to IDatabaseTransaction so it can call InsertRowsAsync, so
            // a non-transactional queryable is rejected here before any script runs.
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");

            if(!String.IsNullOrEmpty(UpgradeScript))
                queryable.ExecuteScriptAsync(UpgradeScript, CancellationToken.None).Wait();

            // Patch runs before the version is recorded, so a failure in it throws out of Upgrade
            // and the version row is never written.
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            var transaction = (IDatabaseTransaction)queryable;

            transaction.ExecuteNonQueryAsync(DeleteTableContentsScript, CancellationToken.None).Wait();

            // Page size passed to CreateGetScript; a page shorter than this ends the loop for the
            // current report.
            var timelineBatchSize = 1000;
            var reportIds = queryable
                .EnumerateValues("select distinct ReportId from Ar_Timeline")
                .Select(row => row[0].AsInt32())
                .ToArray();

            var table = DbTable.Create(
                "Ar_ActivityByHour",
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<DateTime>("Hour"),
                DbColumn.Create<int>("ActivityId"));

            queryable.ExecuteNonQueryAsync(CreateGetInsertAllSingleHourActivitiesScript, CancellationToken.None).Wait();

            foreach (var reportId in reportIds)
            {
                var lastActivityId = 0;
                do
                {
                    var rows = queryable
                        .EnumerateValues(CreateGetScript(timelineBatchSize),
                            new DbQueryParameter("ReportId", reportId),
                            new DbQueryParameter("LastActivityId", lastActivityId))
                        .Select(row => new
                        {
                            StartHour = row[0].AsDateTime(),
                            EndHour = row[1].AsDateTime(),
                            ActivityId = row[2].AsInt32()
                        })
                        .ToArray();

                    var insertRows = rows
                        .SelectMany(a =>
                        {
                            var hourRows = a.StartHour.StartHour().Through(a.EndHour.EndHour())
                                .Select(s => DbRow.Create(reportId, s.StartDateTime, a.ActivityId)).ToArray();
                            // Keeps every hour after the first, except when the span yields
                            // exactly two hours, where both are dropped: three hour rows give two
                            // inserts, while two or one give none.
                            return hourRows.Skip(hourRows.Length == 2 ? 2 : 1);
                        })
                        .ToArray();

                    transaction.InsertRowsAsync(table, insertRows, CancellationToken.None).Wait();

                    // Keyset paging: a full page continues from its last ActivityId and a short
                    // page resets to 0 and stops; a last ActivityId of 0 or less also ends the
                    // loop.
                    lastActivityId = rows.Length < timelineBatchSize ? 0 : rows.Last().ActivityId;
                } while (lastActivityId > 0);
            }
        }
    }
}
