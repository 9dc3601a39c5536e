/*
 * Hands out database objects that share one connection pool per pool key, creating each pool on
 * first request through an injected factory. Every state change happens under one lock, and
 * GetDatabase refuses to run after closing or disposal. Pause and resume fan out to every pool
 * created so far, and closing is one-way. Dispose also marks the provider closed, so pause, resume
 * and close become no-ops and GetDatabase throws.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Database;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
    public class SqlDatabaseProviderWithConnectionPool<TDatabase> : IDisposable
        where TDatabase : ISqlDatabase
    {
        /// <summary>
        /// Keyed by SqlConnectionInfo.ConnectionPoolKey; two infos with the same key share the pool
        /// built from whichever arrived first.
        /// </summary>
        private readonly ConcurrentDictionary<string, DbConnectionPool> _connectionPools =
            new ConcurrentDictionary<string, DbConnectionPool>();

        private readonly Func<SqlConnectionInfo, DbConnectionPool> _createConnectionPoolFromConnectionString;
        private readonly Func<DbConnectionPool, TDatabase> _createDatabaseFromConnectionPool;
        /// <summary>
        /// Set by CloseConnectionPoolAsync and Dispose and never cleared.
        /// </summary>
        private bool _isClosed;
        private bool _isDisposed;
        private readonly object _syncRoot = new object();

        public SqlDatabaseProviderWithConnectionPool(
            Func<SqlConnectionInfo, DbConnectionPool> createConnectionPoolFromConnectionString,
            Func<DbConnectionPool, TDatabase> createDatabaseFromConnectionPool)
        {
            _createConnectionPoolFromConnectionString = createConnectionPoolFromConnectionString;
            _createDatabaseFromConnectionPool = createDatabaseFromConnectionPool;
        }

        public TDatabase GetDatabase(SqlConnectionInfo connectionInfo)
        {
            DbConnectionPool connectionPool;

            lock (_syncRoot)
            {
                if (_isDisposed)
                    throw new ObjectDisposedException("", "Database factory has been disposed");

                if (_isClosed)
                    throw new InvalidOperationException("Connection pools are closed.");

                // Runs under the lock, so the pool factory is called at most once per key even
                // though GetOrAdd alone may invoke it more than once under contention.
                connectionPool = _connectionPools.GetOrAdd(connectionInfo.ConnectionPoolKey,
                    _ => _createConnectionPoolFromConnectionString(connectionInfo));
            }

            // The database object is built outside the lock; only pool lookup and creation are
            // serialized.
            return _createDatabaseFromConnectionPool(connectionPool);
        }

        public Task PauseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (_isClosed)
                    return Task.CompletedTask;

                // PauseAsync is started on each existing pool while the lock is held; the returned
                // task completes when all of those tasks have.
                return Task.WhenAll(_connectionPools.Values.ToArray().Select(cp => cp.PauseAsync(cancellationToken)));
            }
        }

        public void ResumeConnectionPool()
        {
            lock (_syncRoot)
            {
                if (_isClosed)
                    return;

                _connectionPools.Values.ToArray().Each(cp => cp.Resume());
            }
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (_isClosed)
                    return Task.FromResult(0);

                _isClosed = true;

                // The flag is set before the pools are closed, so a later GetDatabase throws and a
                // second call returns a completed task at once.
                return Task.WhenAll(_connectionPools.Values.ToArray().Select(cp => cp.CloseAsync(cancellationToken)));
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_isDisposed)
                    return;

                _isClosed = true;
                // Closed is marked first, then every pool is disposed, then the disposed flag is
                // set; a repeat call stops at the guard above.
                _connectionPools.Values.Each(cp => cp.Dispose());
                _isDisposed = true;
            }
        }
    }
}
