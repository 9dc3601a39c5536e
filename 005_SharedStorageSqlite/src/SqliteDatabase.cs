/*
 * Hands out connections and transactions over two delegates that open and release underlying
 * DbConnections, with an optional reader/writer lock. Starting a transaction takes the writer lock
 * and keeps it until the transaction releases its connection. Long-running queries take the reader
 * lock, so they cannot overlap a transaction. Plain connections take no lock, and a null lock
 * makes every lock step a no-op.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Database;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using System;
using System.Data.Common;
using System.Threading;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace Shared.Storage.Sqlite
{
    public class SqliteDatabase : ISqlDatabase
    {
        /// <summary>
        /// May be null; every use goes through ?. with a no-op fallback.
        /// </summary>
        readonly AsyncReaderWriterLock _transactionLock;
        readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;
        readonly Action<DbConnection> _releaseConnection;

        public SqliteDatabase(AsyncReaderWriterLock transactionLock, Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection)
        {
            _transactionLock = transactionLock;
            _openConnectionAsync = openConnectionAsync;
            _releaseConnection = releaseConnection;
        }

        /// <summary>
        /// The timeout covers only waiting for the reader lock; the lock is held until the returned
        /// disposable is disposed, and Disposable.Empty is returned when there is no lock.
        /// </summary>
        public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return _transactionLock?.ReaderLockAsync(timeout, cancellationToken)
                   ?? Task.FromResult(Disposable.Empty);
        }

        /// <summary>
        /// The explicit interface members only upcast the results of the public methods of the same
        /// name.
        /// </summary>
        async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
        {
            return await StartTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            var connection = await _openConnectionAsync(cancellationToken)
                .ConfigureAwait(false);

            return new SqliteDatabaseConnection(this, connection, _releaseConnection);
        }

        public async Task<SqliteDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            IDisposable acquiredCommitLock = null;

            acquiredCommitLock = await (_transactionLock?.WriterLockAsync(cancellationToken)
                                        ?? Task.FromResult((IDisposable)null))
                                       .ConfigureAwait(false);
            try
            {
                // The writer lock is already held here, so a failure to open the connection or
                // begin the transaction lands in the catch below.
                var transaction = await DatabaseTransactionHelper.StartTransactionAsync(_openConnectionAsync, _releaseConnection, c => c.BeginTransaction(), cancellationToken)
                                                                 .ConfigureAwait(false);

                // The release callback disposes the writer lock before releasing the connection,
                // so the lock stays held for the transaction's whole lifetime.
                return new SqliteDatabaseTransaction(this, transaction, c =>
                {
                    acquiredCommitLock?.Dispose();

                    _releaseConnection(c);
                });
            }
            catch
            {
                // Without this, a failed start would keep the writer lock forever and block every
                // later transaction and reader.
                acquiredCommitLock?.Dispose();
                throw;
            }
        }
    }
}
