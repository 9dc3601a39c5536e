/*
 * Runs document queries against a database by binding named parameters from a DocumentQuery to SQL
 * text that the provider builds for each kind of query. Rows are read off the calling thread and
 * turned into full documents, metadata only, or timestamp pairs. Cancellation is checked between
 * rows. The row mappers read fixed column positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlDocumentDatabaseQueryHelper
    {
        /// <summary>
        /// Supplies the SQL text for each query shape; this class only binds parameters and maps
        /// the rows that come back.
        /// </summary>
        private readonly ISqlDocumentDatabaseProvider _documentDatabaseProvider;

        public SqlDocumentDatabaseQueryHelper(ISqlDocumentDatabaseProvider documentDatabaseProvider)
        {
            _documentDatabaseProvider = documentDatabaseProvider;
        }

        public Task<DocumentRow[]> QueryAsync(IDatabaseQueryable queryable, string documentType,
            DocumentQuery query, CancellationToken cancellationToken)
        {
            // The lazy parameter iterator is turned into an array before the task starts, so it
            // runs once, on the caller's thread.
            var parameters = EnumerateParameters(documentType, query).ToArray();
            var sql = _documentDatabaseProvider.QuerySql(query);
            // The token goes both to Task.Run, so an already cancelled query never starts, and to
            // the per-row check inside the enumeration.
            return Task.Run(
                () => EnumerateValues(queryable, sql, parameters, cancellationToken).Select(CreateDocument).ToArray(),
                cancellationToken);
        }

        public Task<DocumentMetadata[]> QueryMetadataAsync(IDatabaseQueryable queryable, string documentType,
            DocumentQuery query, CancellationToken cancellationToken)
        {
            var sql = _documentDatabaseProvider.QueryMetadataSql(query);
            var parameters = EnumerateParameters(documentType, query).ToArray();
            return Task.Run(
                () => EnumerateValues(queryable, sql, parameters, cancellationToken).Select(CreateDocumentMetadata)
                    .ToArray(), cancellationToken);
        }

        public Task<DocumentTimestamp[]> QueryTimestampsAsync(IDatabaseQueryable queryable, string documentType,
            DocumentQuery query, CancellationToken cancellationToken)
        {
            var sql = _documentDatabaseProvider.QueryTimestampsSql(query);
            var parameters = EnumerateParameters(documentType, query).ToArray();
            return Task.Run(
                () => EnumerateValues(queryable, sql, parameters, cancellationToken).Select(CreateDocumentTimestamp)
                    .ToArray(), cancellationToken);
        }

        public async Task<int> CountAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query,
            CancellationToken cancellationToken)
        {
            var sql = _documentDatabaseProvider.CountSql(query);
            var parameters = EnumerateParameters(documentType, query).ToArray();
            // A count is read as a single scalar value and converted to an int, with no row
            // enumeration.
            return (await queryable.ExecuteScalarAsync(sql, parameters, cancellationToken).ConfigureAwait(false))
                .AsInt32();
        }

        /// <summary>
        /// Parameter numbering starts at 1. Null or empty arrays add nothing. For example, Ids
        /// ["a","b"] with a Timestamp set yields DocumentType, Id1="a", Id2="b", Timestamp, in that
        /// order.
        /// </summary>
        public IEnumerable<DbQueryParameter> EnumerateParameters(string documentType, DocumentQuery query)
        {
            yield return DbQueryParameter.Create("DocumentType", documentType);
            if (query.Ids != null)
                for (var i = 0; i < query.Ids.Length; i++)
                    yield return DbQueryParameter.Create($"Id{i + 1}", query.Ids[i]);
            if (query.Keys != null)
                for (var i = 0; i < query.Keys.Length; i++)
                    yield return DbQueryParameter.Create($"Key{i + 1}", query.Keys[i]);
            if (query.Indexes != null)
                for (var i = 0; i < query.Indexes.Length; i++)
                    yield return DbQueryParameter.Create($"IndexValue{i + 1}", query.Indexes[i]);
            if (query.Owners != null)
                for (var i = 0; i < query.Owners.Length; i++)
                    yield return DbQueryParameter.Create($"Owner{i + 1}", query.Owners[i]);
            // Timestamp is the only scalar filter, and it is bound only when set.
            if (query.Timestamp != null)
                yield return DbQueryParameter.Create("Timestamp", query.Timestamp);
        }

        private static IEnumerable<object[]> EnumerateValues(IDatabaseQueryable queryable, string sql,
            DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            foreach (var row in queryable.EnumerateValues(sql, parameters))
            {
                // The check runs after each row is fetched and before it is yielded, so
                // cancellation stops the query between rows by throwing
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
                yield return row;
            }
        }

        /// <summary>
        /// Column 6 holds the content, while columns 0 to 5 are read by the metadata mapper, so
        /// full-document SQL must return the metadata columns first and in the same order.
        /// </summary>
        private DocumentRow CreateDocument(object[] row)
        {
            return new DocumentRow(
                row[6].AsString(),
                CreateDocumentMetadata(row));
        }

        private DocumentMetadata CreateDocumentMetadata(object[] row)
        {
            return new DocumentMetadata(
                row[0].AsString(),
                row[1].AsString(),
                row[2].AsString(),
                row[3].AsString(),
                row[4].AsUtcDateTime(),
                row[5].AsString());
        }

        private DocumentTimestamp CreateDocumentTimestamp(object[] row)
        {
            // Timestamp queries only need their first two columns.
            return new DocumentTimestamp(
                row[0].AsString(),
                row[1].AsString());
        }
    }
}
