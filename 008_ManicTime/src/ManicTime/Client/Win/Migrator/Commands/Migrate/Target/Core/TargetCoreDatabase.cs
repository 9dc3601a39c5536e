/*
 * Writes migrated data into the target store: change-log documents, view timeline documents, the
 * environment document, change-log content rows and sequence values. The constructor registers
 * document configurations on the shared document database, so it has to run before any method
 * below reads or writes those document types. Every method works inside the transaction the caller
 * passes in, so the caller decides when the writes commit and can roll them back together. View
 * timelines are built from a source timeline plus the values TimelinePluginsHelper maps for it.
 * Change content goes to a content table chosen per change-log key, and the last sequence per
 * content row is written with SQL from the provider.
 */
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins;
using Shared.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    public partial class TargetCoreDatabase
    {
        /// <summary>
        /// Holds change logs, view timelines and the environment document, all configured in the
        /// constructor.
        /// </summary>
        private readonly SqlDocumentDatabase documentDatabase;
        /// <summary>
        /// Supplies the per-change-log content table and the SQL used to record the last sequence.
        /// </summary>
        private readonly ISqlTimelineDatabaseProvider databaseProvider;
        /// <summary>
        /// Used only by UpdateSequenceAsync.
        /// </summary>
        private readonly SqliteSequence sequence;

        /// <summary>
        /// Writes the migrated change logs, timeline views and the environment document straight
        /// into the new store, in the caller's transactions.
        /// </summary>
        public TargetCoreDatabase(SqlDocumentDatabase documentDatabase, ISqlTimelineDatabaseProvider databaseProvider, SqliteSequence sequence)
        {
            this.documentDatabase = documentDatabase;
            this.databaseProvider = databaseProvider;
            this.sequence = sequence;

            // Registered first so GetChangeLogAsync and UpdateChangeLogAsync can read and write
            // ChangeLogDto documents.
            SqlTimelineDatabase.ConfigureChangeLogDatabase(documentDatabase);
            // View timelines use TimelineKey as their id and no sequence. Timestamp is not stored
            // with the document body but computed: a fresh random sequence when there is none yet,
            // otherwise the next value after parsing the current one.
            documentDatabase.Configure(DocumentConfiguration.Create<ViewTimeline>()
                .SetDocumentType("ViewTimeline")
                .SetId(t => t.TimelineKey, false)
                .DisableSequence()
                .DoNotSerialize(t => t.Timestamp)
                .SetComputedTimestamp(t => t.Timestamp,
                    t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
                .SetUpdateDocumentMetadata((t, dm) =>
                {
                    // Copies the stored id, timestamp and update time back onto the object, so the
                    // ViewTimeline a create call returns carries the store's metadata.
                    t.TimelineKey = dm.Id;
                    t.Timestamp = dm.Timestamp;
                    t.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return t;
                }));
            // The device's environment document, which the device information reader takes its
            // environment id from.
            documentDatabase.Configure(DocumentConfiguration.Create<TextPair>()
                .SetDocumentType("Environment")
                .SetId(t => t.PrimaryText, false)
                .SetComputedKey(t => "Environment")
                .DisableSequence()
                .SetComputedTimestamp(t => null, t => RandomSequence.CreateNew().Format()));
        }

        public async Task<SqlChangeLog> GetChangeLogAsync(IDatabaseTransaction transaction, string changeLogKey, CancellationToken cancellationToken)
        {
            // Looks up by a single id; SingleOrDefault gives null when the log is absent.
            var dbChangeLog = (await documentDatabase.GetAsync<ChangeLogDto>(transaction, DocumentQuery.All.WithIds(new[] { changeLogKey }), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            return dbChangeLog.CreateChangeLog();
        }

        public async Task<SqlChangeLog> UpdateChangeLogAsync(IDatabaseTransaction transaction, SqlChangeLog changeLog, CancellationToken cancellationToken)
        {
            // The returned log is built from the DTO the update gives back, not from the argument
            // passed in.
            var updatedChangeLog = await documentDatabase.UpdateAsync(transaction, ChangeLogDto.CreateFrom(changeLog), cancellationToken).ConfigureAwait(false);
            return updatedChangeLog.CreateChangeLog();
        }

        public Task CreateEnvironmentDocumentAsync(IDatabaseTransaction transaction, string environmentId, CancellationToken cancellationToken)
        {
            // Only PrimaryText is set; the configuration gives every environment document the
            // fixed key "Environment" and uses this text as its id.
            return documentDatabase.CreateAsync(transaction, new TextPair { PrimaryText = environmentId }, cancellationToken);
        }

        /// <summary>
        /// The old database's id becomes the id of this device's environment, so the migrated
        /// timelines keep the environment they had.
        /// </summary>
        public Task SaveSettingsAsync(IDatabaseTransaction transaction, Source.SourceDatabaseSettings settings, CancellationToken cancellationToken)
        {
            // A null or empty DatabaseId writes nothing and the returned task is already complete.
            return string.IsNullOrEmpty(settings.DatabaseId)
                ? Task.CompletedTask
                : CreateEnvironmentDocumentAsync(transaction, settings.DatabaseId, cancellationToken);
        }

        public Task<ViewTimeline> CreateViewTimelineAsync(IDatabaseTransaction transaction, Source.SourceTimeline sourceTimeline, string timelineKey, MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            string viewTimelineKey, sourceAddress, schemaName;
            Dictionary<string, object> properties;
            // A timeline the plug-in helper cannot map gives a null result rather than an
            // exception, so callers have to handle null.
            if (!TryGetViewTimelineValues(sourceTimeline, timelineKey, migrationInfo, out viewTimelineKey, out sourceAddress, out schemaName, out properties))
            {
                return Task.FromResult<ViewTimeline>(null);
            }

            // Identity, display and schedule values come straight from the source timeline; the
            // key, address, schema and properties come from the mapping, and the source's generic
            // type name becomes the base schema.
            var viewTimeline = new ViewTimeline
            {
                TimelineId = sourceTimeline.TimelineId,
                TimelineKey = viewTimelineKey,
                SchemaName = schemaName,
                BaseSchemaName = sourceTimeline.GenericTypeName,
                DisplayName = sourceTimeline.DisplayName,
                DisplayOrder = sourceTimeline.DisplayOrder,
                SourceType = sourceTimeline.SourceTypeName,
                SourceAddress = sourceAddress,
                UpdateInterval = sourceTimeline.UpdateInterval,
                Properties = properties
            };
            
            // The result is the created document with the metadata written back by
            // SetUpdateDocumentMetadata.
            return documentDatabase.CreateAsync(transaction, viewTimeline, cancellationToken);
        }

        /// <summary>
        /// A plug-in timeline gets its values from its plug-in; any other timeline keeps its own.
        /// Only a server timeline that cannot be mapped gives no values.
        /// </summary>
        private static bool TryGetViewTimelineValues(Source.SourceTimeline sourceTimeline, string timelineKey, MigrationInfo migrationInfo,
            out string viewTimelineKey, out string sourceAddress, out string schemaName, out Dictionary<string, object> properties)
        {
            TimelinePluginsHelper.MigrateTargetValues(sourceTimeline, timelineKey, migrationInfo, out viewTimelineKey, out sourceAddress, out schemaName, out properties);
            // Success rests on the key alone; the other out values are passed on as the helper set
            // them.
            return viewTimelineKey != null;
        }

        /// <summary>
        /// Stores one block of serialized changes as a content row of the change log.
        /// </summary>
        public Task SaveChangeBatchAsync(IDatabaseTransaction transaction, string changeLogKey, int contentId, byte[] content, CancellationToken cancellationToken)
        {
            // Each change log has its own content table, looked up by its key.
            var changeLogTable = databaseProvider.ContentTable(changeLogKey);
            // One row per call, holding the content id and the serialized bytes.
            return transaction.InsertRowsAsync(changeLogTable, new[] 
            {
                DbRow.Create(contentId, content)
            }, cancellationToken);
        }

        /// <summary>
        /// Records the sequence of the last change a content row holds.
        /// </summary>
        public Task SaveLastChangeLogNumAsync(IDatabaseTransaction transaction, string changeLogKey, int lastSequence, int contentId, CancellationToken cancellationToken)
        {
            // The parameter names LastSequence and ContentId must match the names used in the SQL
            // that CreateChangeSql returns for this key.
            return transaction.ExecuteNonQueryAsync(databaseProvider.CreateChangeSql(changeLogKey), new[]
                {
                    DbQueryParameter.Create("LastSequence", lastSequence),
                    DbQueryParameter.Create("ContentId", contentId),
                },
                cancellationToken);
        }

        /// <summary>
        /// Sets the named sequence's current value within the caller's transaction.
        /// </summary>
        public Task UpdateSequenceAsync(IDatabaseTransaction transaction, string name, int value, CancellationToken cancellationToken)
        {
            return sequence.SetCurrentValueAsync(transaction, name, value, false, cancellationToken);
        }
    }
}
