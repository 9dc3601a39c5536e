using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Connections;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.DocumentDb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    public partial class TargetCoreDatabase
    {
        private readonly SqlDocumentDatabase documentDatabase;
        private readonly ISqlTimelineDatabaseProvider databaseProvider;

        public async Task<SqlChangeLog> GetChangeLogAsync(IDatabaseTransaction transaction, string changeLogKey, CancellationToken cancellationToken)
        {
            // Looks up by a single key; SingleOrDefault gives null when the log is absent and
            // throws if the key matches more than one document.
            var dbChangeLog = (await documentDatabase.GetAsync<ChangeLogDto>(transaction, DocumentQuery.All.WithKeys(new[] { changeLogKey }), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            return dbChangeLog.ToSqlChangeLog();
        }

        /// <summary>
        /// Returns the log as stored by the update, not the instance passed in.
        /// </summary>
        public async Task<SqlChangeLog> UpdateChangeLogAsync(IDatabaseTransaction transaction, SqlChangeLog changeLog, CancellationToken cancellationToken)
        {
            var updatedChangeLog = await documentDatabase.UpdateAsync(transaction, changeLog.ToDto(), cancellationToken).ConfigureAwait(false);
            return updatedChangeLog.ToSqlChangeLog();
        }

        public Task CreateEnvironmentDocumentAsync(IDatabaseTransaction transaction, string environmentId, CancellationToken cancellationToken)
        {
            return documentDatabase.CreateAsync(transaction, new TextPair { EnvironmentId = environmentId }, cancellationToken);
        }

        /// <summary>
        /// Returns a completed task holding null, not a created document, when the source timeline
        /// yields no view values; callers must handle a null timeline.
        /// </summary>
        public Task<ViewTimeline> CreateViewTimelineAsync(IDatabaseTransaction transaction, Source.SourceTimeline sourceTimeline, string timelineKey, MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            string changeLogKey, presentationName, timelineTypeKey;
            Dictionary<string, object> todoRows;
            if (!TryGetViewTimelineValues(sourceTimeline, timelineKey, migrationInfo, out changeLogKey, out presentationName, out timelineTypeKey, out todoRows))
            {
                return Task.FromResult<ViewTimeline>(null);
            }

            var viewTimeline = new ViewTimeline
            {
                TimelineKey = sourceTimeline.TimelineKey,
                ChangeLogKey = changeLogKey,
                TimelineTypeKey = timelineTypeKey,
                RemoteGuid = sourceTimeline.TimelineGuid,
                RemovedGuid = string.IsNullOrEmpty(sourceTimeline.RemovedGuid) ? null : sourceTimeline.RemovedGuid,
                LastFilterId = sourceTimeline.LastFilterId,
                IsToday = sourceTimeline.IsToday,
                PresentationName = presentationName,
                LastUpdateType = sourceTimeline.LastUpdateType,
                TodoRows = todoRows
            };
            
            return documentDatabase.CreateAsync(transaction, viewTimeline, cancellationToken);
        }
        
        public Task CreateContentRowAsync(IDatabaseTransaction transaction, string changeLogKey, int contentId, byte[] content, CancellationToken cancellationToken)
        {
            // Content rows go into the content table specific to this change log, not a shared
            // table.
            var changeLogTable = databaseProvider.GetChangeLogContentTable(changeLogKey);
            return transaction.InsertRowsAsync(changeLogTable, new[] 
            {
                new DbRow(new object[] { contentId, content })
            }, cancellationToken);
        }

        public Task CreateChangeRowAsync(IDatabaseTransaction transaction, string changeLogkey, int lastSequence, int contentId, CancellationToken cancellationToken)
        {
            // The per-log statement name is built from the change log key made table-safe, so each
            // change log uses its own sequence-change statement.
            var sequenceTableName = $"SequenceChange_{changeLogkey.ToSafeTableName()}";
            return transaction.Sql_ExecuteAsync(sequenceTableName, new[]
                {
                    DbQueryParameter.Create("lastSequence", lastSequence),
                    DbQueryParameter.Create("contentMarker", contentId),
                },
                cancellationToken);
        }

        public async Task SetSequenceAsync(IDatabaseTransaction transaction, string name, int value, CancellationToken cancellationToken)
        {
            // Tries an update first; the returned count is how many rows the statement changed, so
            // zero means no row exists yet for this name.
            var updatedRows = await transaction.Sql_ExecuteAsync("SequenceValue_SetValue", new[] 
                {
                    DbQueryParameter.Create("name", name),
                    DbQueryParameter.Create("value", value),
                }, 
                cancellationToken).ConfigureAwait(false);
            // Any nonzero count means the value was set, so the insert is skipped; inserting as
            // well would add a second row for the same name.
            if (updatedRows != 0)
                return;

            //nothing updated, we need to insert instead
            await transaction.Sql_ExecuteAsync("SequenceValue_AddValue", new[]
                {
                    DbQueryParameter.Create("name", name),
                    DbQueryParameter.Create("value", value),
                },
                cancellationToken).ConfigureAwait(false);
        }
    }
}
