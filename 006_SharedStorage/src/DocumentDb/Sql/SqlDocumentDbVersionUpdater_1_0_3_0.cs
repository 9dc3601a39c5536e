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
    public class SqlDocumentDbVersionUpdater_1_0_3_0 : ISqlDatabaseVersionUpdater
    {
        /// <summary>
        /// The caller supplies this column name, and it is placed directly into the update
        /// statement text.
        /// </summary>
        private readonly string _keyColumnName;

        public Version Version { get; } = new Version(1, 0, 3, 0);

        public bool ContainsPatch { get; } = true;

        public SqlDocumentDbVersionUpdater_1_0_3_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
        }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            // A queryable of any other kind is rejected before anything is read or written.
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }

            Patch(queryable, databaseName);

            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            var environmentId = queryable.ExecuteScalarAsync("select Id from Document where DocumentType = 'Environment'", System.Threading.CancellationToken.None).Result.AsString();
            // With no environment document nothing is patched, but Upgrade still records the
            // version.
            if (environmentId == null)
            {
                return;
            }

            // ToArray collects all matches before the first update runs, so reading finishes
            // before any writes start.
            var timelinesToPatch = queryable.EnumerateValues("select Id, Owner, Content from Document where DocumentType = 'Timeline'")
                .Select(r => new
                {
                    Id = r[0].AsString(),
                    Owner = r[1].AsInt32(),
                    Content = (dynamic)JObject.Parse(r[2].AsString()),
                })
                .Select(x => new
                {
                    TimelineKey = x.Id,
                    OwnerId = x.Owner,
                    EnvironmentId = x.Content.environmentId,
                    SchemaName = x.Content.schema.type.name,
                })
                .Where(t => t.EnvironmentId == environmentId
                            && t.SchemaName == "ManicTime/Tags")
                .ToArray();

            foreach (var timeline in timelinesToPatch)
            {
                // For example, owner 42 sets the key to 'tag-42'. Single quotes in the id are
                // doubled to keep the SQL literal intact, and each update is waited on before the
                // next one starts.
                queryable.ExecuteNonQueryAsync(
                    $"update Document set {_keyColumnName} = 'tag-{timeline.OwnerId}' "
                    + "where DocumentType = 'Timeline' and Id = '" + timeline.TimelineKey?.Replace("'", "''") + "'", System.Threading.CancellationToken.None).Wait();
            }
        }
    }
}
