/*
 * Exposes document reads and writes on one SQL database by pairing a SqlDocumentDatabase with a
 * database resolved from the provider. Read methods open a connection for each call and dispose it
 * when the inner call finishes. Write methods start a transaction for each call and commit it only
 * if the inner operation returns without throwing, disposing it either way. BeginTransactionAsync
 * is the exception: it returns a wrapper around a new transaction that the caller must finish and
 * dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabase : IDocumentUpdatable, IDocumentQueryable
    {
        /// <summary>
        /// Performs the document-level SQL work; every method here forwards to it with a connection
        /// or transaction.
        /// </summary>
        private readonly SqlDocumentDatabase _documentDatabase;
        /// <summary>
        /// Resolved once in the constructor from the connection info, and used for every connection
        /// and transaction this instance opens.
        /// </summary>
        private readonly ISqlDatabase _database;

        public DocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase,
            SqlConnectionInfo connectionInfo)
        {
            _documentDatabase = documentDatabase;
            _database = databaseProvider.GetDatabase(connectionInfo);
        }

        /// <summary>
        /// Registers a document type with the inner document database; the call is forwarded
        /// unchanged.
        /// </summary>
        public void Configure<T>(DocumentConfiguration<T> documentConfiguration)
        {
            _documentDatabase.Configure(documentConfiguration);
        }

        /// <summary>
        /// The connection lives only for this call, so the returned array must be fully
        /// materialized before disposal.
        /// </summary>
        public async Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _documentDatabase.GetAsync<T>(connection, query, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns only document metadata, over a connection that lives just for this call.
        /// </summary>
        public async Task<DocumentMetadata[]> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _documentDatabase.GetMetadataAsync<T>(connection, query, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns document timestamps, over a connection that lives just for this call.
        /// </summary>
        public async Task<DocumentTimestamp[]> GetTimestampsAsync<T>(DocumentQuery query,
            CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _documentDatabase.GetTimestampsAsync<T>(connection, query, cancellationToken).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Counts matching documents over a short-lived connection.
        /// </summary>
        public async Task<int> CountAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _documentDatabase.CountAsync<T>(connection, query, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The transaction is not disposed here; ownership passes to the returned wrapper and its
        /// caller.
        /// </summary>
        public async Task<DocumentDatabaseTransaction> BeginTransactionAsync(CancellationToken cancellationToken)
        {
            var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
            return _documentDatabase.CreateDocumentDatabaseTransaction(transaction);
        }

        /// <summary>
        /// Commit happens inside the using block, before the transaction is disposed; an exception
        /// skips the commit.
        /// </summary>
        public async Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var result = await _documentDatabase.CreateAsync(transaction, document, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Same single-transaction pattern as CreateAsync, for an update.
        /// </summary>
        public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var result = await _documentDatabase.UpdateAsync(transaction, document, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Same single-transaction pattern, for a timestamp-only update.
        /// </summary>
        public async Task<T> UpdateTimestampAsync<T>(T document, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var result = await _documentDatabase.UpdateTimestampAsync(transaction, document, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Returns the count reported by the inner delete, committed in its own transaction.
        /// </summary>
        public async Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var result = await _documentDatabase.DeleteAsync<T>(transaction, query, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Reads the sequence value over a short-lived connection; the result is nullable.
        /// </summary>
        public async Task<int?> GetCurrentSequenceValueAsync<T>(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _documentDatabase.GetCurrentSequenceValueAsync<T>(connection, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
