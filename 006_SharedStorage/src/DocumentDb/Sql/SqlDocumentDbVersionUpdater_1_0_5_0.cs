using System;
using System.Linq;
using Finkit.ManicTime.Shared;
using Newtonsoft.Json.Linq;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlDocumentDbVersionUpdater_1_0_5_0 : ISqlDatabaseVersionUpdater
    {
        public Version Version { get; } = new Version(1, 0, 5, 0);

        public bool ContainsPatch { get; } = true;

        public SqlDocumentDbVersionUpdater_1_0_5_0(string _)
        {
        }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            // A queryable of any other kind is rejected before anything is deleted.
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }

            Patch(queryable, databaseName);

            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            var statisticGroupsToPatch = queryable.EnumerateValues("select Id, Content from Document where DocumentType = 'StatisticsGroup'")
                .Select(r => new
                {
                    Id = r[0].AsString(),
                    Content = (dynamic)JObject.Parse(r[1].AsString()),
                })
                .Select(x =>
                {
                    var statisticsGroupType = x.Content.statisticsGroupType;
                    return new
                    {
                        DocumentId = x.Id,
                        StatisticsGroupType = statisticsGroupType,
                    };
                })
                .Where(t => t.StatisticsGroupType == 5)
                .ToArray();

            foreach (var group in statisticGroupsToPatch)
            {
                // Single quotes in the id are doubled for the SQL literal, and Wait makes the
                // deletes run one at a time in array order.
                queryable.ExecuteNonQueryAsync("delete from Document where DocumentType = 'StatisticsGroup' and Id = '" + group.DocumentId?.Replace("'", "''") + "'", System.Threading.CancellationToken.None).Wait();
            }
        }
    }
}
