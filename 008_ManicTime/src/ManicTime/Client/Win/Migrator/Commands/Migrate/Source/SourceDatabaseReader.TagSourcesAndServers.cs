/*
 * Reads tag source instance caches, tag source instances and servers from the source database as
 * lazily enumerated sequences. Each method is an iterator, so its profiling scope and connection
 * open only when enumeration starts. They stay open until enumeration finishes or the enumerator
 * is disposed. Cancellation is checked once, after the connection opens and before the query runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<TagSource.SourceTagSourceInstanceCacheDocument> GetTagSourceCaches(CancellationToken cancellationToken)
        {
            using (ProfilingScope.Begin("Reading tag source caches", null))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var row in connection.RunQuery("SELECT Value, Key FROM [TagSourceInstanceCaches]"))
                {
                    // The Value column holds JSON that is deserialized with ObjectConverter. The
                    // Key column then overwrites the document's Key, so the row key wins over any
                    // key in the JSON.
                    var document = Newtonsoft.Json.JsonConvert.DeserializeObject<TagSource.SourceTagSourceInstanceCacheDocument>((string) row[0], new ObjectConverter());
                    document.Key = (Guid) row[1];
                    yield return document;
                }
            }
        }

        public IEnumerable<TagSource.SourceTagSourceInstanceDocument> GetTagSources(CancellationToken cancellationToken)
        {
            using (ProfilingScope.Begin("Reading tag sources", null))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var row in connection.RunQuery("SELECT Value, Key FROM [TagSourceInstances]"))
                {
                    var document = Newtonsoft.Json.JsonConvert.DeserializeObject<TagSource.SourceTagSourceInstanceDocument>((string) row[0], new ObjectConverter());
                    // As with the caches, the row's Key column replaces whatever key the JSON
                    // produced.
                    document.Key = (Guid) row[1];
                    yield return document;
                }
            }
        }

        public IEnumerable<Server.SourceServer> GetServers(CancellationToken cancellationToken)
        {
            using (ProfilingScope.Begin("Reading servers", null))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var row in connection.RunQuery("SELECT Key, DeviceName, DeviceManufacturer, DeviceModel, ApiKeyEncrypted, ApiKeyDecrypted, CreatedAt, ApproveServerTags, UpdatedAt  FROM [Servers]"))
                {
                    var server = new Server.SourceServer();
                    // Columns are read by their position in the SELECT list, so reordering that
                    // list means changing these indexes too.
                    server.Key = (Guid) row[0];
                    server.DeviceName = (string) row[1];
                    server.DeviceManufacturer = (string) row[2];
                    server.DeviceModel = (string) row[3];
                    server.ApiKeyEncrypted = (string) row[4];
                    // Index 7 is ApproveServerTags, which is unboxed straight into the enum type.
                    server.ApproveServerTags = (Server.ApproveServerTagsType) row[7];
                    yield return server;
                }
            }
        }
    }
}
