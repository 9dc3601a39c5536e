/*
 * SQL implementation of the provider transaction that runs every statement on one
 * IDatabaseTransaction. Reads go through the query helper. Writes run SQL text from the document
 * database provider with named parameters, and each UpdatedUtcTime is sent with Kind Unspecified.
 * Updates that change zero rows raise DBConcurrencyException. Commit and rollback run the
 * synchronous calls on a thread pool task.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Shared.Storage.Sequences;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlDocumentDatabaseProviderTransaction : IDocumentDatabaseProviderTransaction
    {
        private readonly IDatabaseTransaction _transaction;
        private readonly ISqlSequence _sequence;
        private readonly SqlDocumentDatabaseQueryHelper _queryHelper;
        private readonly ISqlDocumentDatabaseProvider _documentDatabaseProvider;

        public SqlDocumentDatabaseProviderTransaction(IDatabaseTransaction transaction, ISqlSequence sequence, SqlDocumentDatabaseQueryHelper queryHelper, ISqlDocumentDatabaseProvider documentDatabaseProvider)
        {
            _transaction = transaction;
            _sequence = sequence;
            _queryHelper = queryHelper;
            _documentDatabaseProvider = documentDatabaseProvider;
        }

        public void Dispose()
        {
            _transaction.Dispose();
        }

        public Task<DocumentRow[]> QueryAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return _queryHelper.QueryAsync(_transaction, documentType, query, cancellationToken);
        }

        public Task<DocumentMetadata[]> QueryMetadataAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return _queryHelper.QueryMetadataAsync(_transaction, documentType, query, cancellationToken);
        }

        public Task<DocumentTimestamp[]> QueryTimestampsAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return _queryHelper.QueryTimestampsAsync(_transaction, documentType, query, cancellationToken);
        }

        public Task<int> CountAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return _queryHelper.CountAsync(_transaction, documentType, query, cancellationToken);
        }

        public async Task<DocumentMetadata> CreateAsync(string documentType, DocumentRow row, string sequenceName, string newTimestamp, CancellationToken cancellationToken)
        {
            // A missing key is replaced with a new GUID string, so every created row has a key.
            var key = row.Metadata.Key ?? Guid.NewGuid().ToString();

            // Without a sequence, the document's own id is used, or "0" when it has none. With a
            // sequence, the id is the sequence's next value, read within this same transaction.
            var id = sequenceName == null
                ? row.Metadata.Id ?? "0"
                : (await _sequence.GetNextValueAsync(_transaction, sequenceName, 1, true, cancellationToken).ConfigureAwait(false)).ToString();
                
            // One timestamp value is used both for the stored row and for the returned metadata,
            // so the caller sees exactly what was written.
            var updatedUtcTime = DateTime.UtcNow;

            (await _transaction.ExecuteNonQueryAsync(
                _documentDatabaseProvider.CreateDocumentSql(),
                new[]
                {
                    DbQueryParameter.Create("Id", id),
                    DbQueryParameter.Create("Key", key),
                    DbQueryParameter.Create("IndexValue", row.Metadata.Index),
                    DbQueryParameter.Create("Owner", row.Metadata.Owner),
                    DbQueryParameter.Create("UpdatedUtcTime", updatedUtcTime.Kind == DateTimeKind.Unspecified ? updatedUtcTime : DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Unspecified)),
                    DbQueryParameter.Create("Timestamp", newTimestamp),
                    DbQueryParameter.Create("Content", row.Content),
                    DbQueryParameter.Create("DocumentType", documentType)
                },
                cancellationToken).ConfigureAwait(false)).AsInt32();

            // The metadata is built from the inputs and the generated values, not read back from
            // the database.
            return new DocumentMetadata(id, key, row.Metadata.Index, row.Metadata.Owner, updatedUtcTime, newTimestamp);
        }

        public async Task<DocumentMetadata> UpdateAsync(string documentType, DocumentRow row, string newTimestamp, CancellationToken cancellationToken)
        {
            // The SQL variant depends on whether a key and an expected timestamp are present. The
            // parameter list below includes Key and Timestamp in exactly those same cases.
            var sql = _documentDatabaseProvider.UpdateDocumentSql(row.Metadata.Key != null, row.Metadata.Timestamp != null);

            var updatedUtcTime = DateTime.UtcNow;

            var parameters =
                new[]
                {
                    row.Metadata.Key == null ? null : DbQueryParameter.Create("Key", row.Metadata.Key),
                    DbQueryParameter.Create("IndexValue", row.Metadata.Index),
                    DbQueryParameter.Create("Owner", row.Metadata.Owner),
                    DbQueryParameter.Create("Content", row.Content),
                    DbQueryParameter.Create("Id", row.Metadata.Id),
                    DbQueryParameter.Create("DocumentType", documentType),
                    DbQueryParameter.Create("UpdatedUtcTime", updatedUtcTime.Kind == DateTimeKind.Unspecified ? updatedUtcTime : DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Unspecified)),
                    row.Metadata.Timestamp == null ? null : DbQueryParameter.Create("Timestamp", row.Metadata.Timestamp),
                    DbQueryParameter.Create("NewTimestamp", newTimestamp)
                }.Where(p => p != null).ToArray();

            // A zero row count is reported as a concurrency failure naming the type and id.
            if (await _transaction.ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false) == 0)
            {
                throw new DBConcurrencyException("Document not found ('" + documentType + "', " + row.Metadata.Id + ")");
            }

            return new DocumentMetadata(row.Metadata.Id, row.Metadata.Key, row.Metadata.Index, row.Metadata.Owner, updatedUtcTime, newTimestamp);
        }

        public async Task<DocumentMetadata> UpdateTimestampAsync(string documentType, DocumentMetadata metadata, string newTimestamp, CancellationToken cancellationToken)
        {
            // The SQL variant depends on whether the metadata carries an expected timestamp, which
            // matches whether the Timestamp parameter is added below.
            var sql = _documentDatabaseProvider.UpdateTimestampSql(metadata.Timestamp != null);

            var updatedUtcTime = DateTime.UtcNow;

            var parameters =
                new[]
                {
                    DbQueryParameter.Create("Id", metadata.Id),
                    DbQueryParameter.Create("DocumentType", documentType),
                    DbQueryParameter.Create("UpdatedUtcTime", updatedUtcTime.Kind == DateTimeKind.Unspecified ? updatedUtcTime : DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Unspecified)),
                    metadata.Timestamp == null ? null : DbQueryParameter.Create("Timestamp", metadata.Timestamp),
                    DbQueryParameter.Create("NewTimestamp", newTimestamp)
                }.Where(p => p != null).ToArray();

            if (await _transaction.ExecuteNonQueryAsync(sql, parameters, cancellationToken) == 0)
            {
                throw new DBConcurrencyException("Document not found ('" + documentType + "', " + metadata.Id + ")");
            }

            return new DocumentMetadata(metadata.Id, metadata.Key, metadata.Index, metadata.Owner, updatedUtcTime, newTimestamp);
        }

        public async Task<int> DeleteAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            // The delete SQL and its parameters are both derived from the same query, so the
            // placeholders in the statement match the parameter names.
            var sql = _documentDatabaseProvider.DeleteDocumentSql(query);
            var parameters = _queryHelper.EnumerateParameters(documentType, query).ToArray();
            return (await _transaction.ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false)).AsInt32();
        }

        public async Task<int?> GetCurrentSequenceValueAsync(string sequenceName, CancellationToken cancellationToken)
        {
            // Cancellation is checked up front because a null sequence name returns null without
            // any awaited work.
            cancellationToken.ThrowIfCancellationRequested();
            return sequenceName == null ? null : await _sequence.GetCurrentValueAsync(_transaction, sequenceName, cancellationToken).ConfigureAwait(false);
        }

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            // If the token is already cancelled, Task.Run never starts the delegate, so the commit
            // does not happen and the task ends as cancelled.
            return Task.Run(() => _transaction.Commit(), cancellationToken);
        }

        public Task RollbackAsync(CancellationToken cancellationToken)
        {
            // Like commit, a rollback is skipped when the token is already cancelled before the
            // task starts.
            return Task.Run(() => _transaction.Rollback(), cancellationToken);
        }
    }
}
