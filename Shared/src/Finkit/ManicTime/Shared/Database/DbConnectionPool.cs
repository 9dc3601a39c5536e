using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.Database
{
    /// <summary>
    /// Lends out open connections, at most maxConnections at once; callers past that wait.
    /// Returned connections are reused unless they were idle or alive too long. Pausing waits
    /// for every lent connection, closes all and holds new requests until resumed; closing does
    /// the same for good.
    /// </summary>
    public class DbConnectionPool : IDisposable
    {
        private readonly Func<DbConnection> _connectionCreator;
        private readonly Func<DbConnection, CancellationToken, Task> _connectionOpener;
        private readonly TimeSpan _maxConnectionIdleTime;
        private readonly TimeSpan _maxConnectionAge;
        private readonly SemaphoreSlim _slots;
        private readonly object _sync = new object();
        private readonly Stack<PooledConnection> _idle = new Stack<PooledConnection>();
        /// <summary>
        /// Each lent connection maps to its creation time, so its age carries over from one loan to
        /// the next.
        /// </summary>
        private readonly Dictionary<DbConnection, DateTime> _lent = new Dictionary<DbConnection, DateTime>();
        /// <summary>
        /// Non-null while paused; requests wait on its task until Resume or close completes it.
        /// </summary>
        private TaskCompletionSource<bool> _resumed;
        /// <summary>
        /// Completed when the last lent connection comes back during a pause or close.
        /// </summary>
        private TaskCompletionSource<bool> _allReturned;
        private bool _closed;

        public DbConnectionPool(Func<DbConnection> connectionCreator, Func<DbConnection, CancellationToken, Task> connectionOpener,
            int maxConnections, TimeSpan maxConnectionIdleTime, TimeSpan maxConnectionAge, string poolName)
        {
            _connectionCreator = connectionCreator;
            _connectionOpener = connectionOpener;
            _maxConnectionIdleTime = maxConnectionIdleTime;
            _maxConnectionAge = maxConnectionAge;
            _slots = new SemaphoreSlim(maxConnections, maxConnections);
            PoolName = poolName;
        }

        public string PoolName { get; }

        public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                Task resumed;
                lock (_sync)
                {
                    if (_closed)
                        throw new InvalidOperationException($"Connection pool {PoolName} is closed.");
                    resumed = _resumed?.Task;
                }
                // While paused, wait for resume, then check again from the top, since the pool may
                // have been closed meanwhile.
                if (resumed != null)
                {
                    await resumed.WaitAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                PooledConnection pooled = null;
                lock (_sync)
                {
                    // A pause or close may have begun while this caller waited for a slot; the
                    // slot is given back and the loop starts over.
                    if (_closed || _resumed != null)
                    {
                        _slots.Release();
                        continue;
                    }
                    // The stack hands out the most recently returned connection first; expired
                    // ones popped on the way are disposed.
                    while (_idle.Count > 0 && pooled == null)
                    {
                        var candidate = _idle.Pop();
                        if (IsExpired(candidate))
                            candidate.Connection.Dispose();
                        else
                            pooled = candidate;
                    }
                    if (pooled != null)
                    {
                        _lent.Add(pooled.Connection, pooled.Created);
                        return pooled.Connection;
                    }
                }

                // Created and opened outside the lock, since opening can be slow; the slot taken
                // above now belongs to this connection.
                var connection = _connectionCreator();
                try
                {
                    await _connectionOpener(connection, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // A failed open gives back its slot, so failures do not shrink the pool.
                    connection.Dispose();
                    _slots.Release();
                    throw;
                }
                lock (_sync)
                    _lent.Add(connection, DateTime.UtcNow);
                return connection;
            }
        }

        public void ReleaseConnection(DbConnection connection)
        {
            lock (_sync)
            {
                // An unknown or already returned connection is ignored, so returning it twice
                // frees only one slot.
                if (!_lent.TryGetValue(connection, out var created))
                    return;
                _lent.Remove(connection);
                var pooled = new PooledConnection(connection, created, DateTime.UtcNow);
                // While paused or closed, returned connections are closed instead of kept.
                if (_closed || _resumed != null || IsExpired(pooled))
                    connection.Dispose();
                else
                    _idle.Push(pooled);
                if (_lent.Count == 0)
                    _allReturned?.TrySetResult(true);
            }
            _slots.Release();
        }

        public Task PauseAsync(CancellationToken cancellationToken)
        {
            lock (_sync)
            {
                // Pausing again keeps the same task, so one Resume frees every waiter.
                if (_resumed == null)
                    _resumed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            return CloseConnectionsAsync(cancellationToken);
        }

        public void Resume()
        {
            TaskCompletionSource<bool> resumed;
            lock (_sync)
            {
                resumed = _resumed;
                _resumed = null;
            }
            resumed?.TrySetResult(true);
        }

        public Task CloseAsync(CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> resumed;
            lock (_sync)
            {
                _closed = true;
                resumed = _resumed;
                _resumed = null;
            }
            // Requests held by a pause wake up, see the pool closed and throw.
            resumed?.TrySetResult(true);
            return CloseConnectionsAsync(cancellationToken);
        }

        private async Task CloseConnectionsAsync(CancellationToken cancellationToken)
        {
            Task allReturned;
            lock (_sync)
            {
                DisposeIdle();
                if (_lent.Count == 0)
                    return;
                // A completed source from an earlier pause would end this wait at once, so a new
                // one is made.
                if (_allReturned == null || _allReturned.Task.IsCompleted)
                    _allReturned = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                allReturned = _allReturned.Task;
            }
            // Cancelling only stops this wait; lent connections are still closed as they come
            // back.
            await allReturned.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        private bool IsExpired(PooledConnection connection)
        {
            var now = DateTime.UtcNow;
            // With a one-hour age limit and a ten-minute idle limit, a connection made 50 minutes
            // ago and returned 12 minutes ago is expired by idle time.
            return now - connection.Created > _maxConnectionAge || now - connection.Returned > _maxConnectionIdleTime;
        }

        private void DisposeIdle()
        {
            while (_idle.Count > 0)
                _idle.Pop().Connection.Dispose();
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _closed = true;
                DisposeIdle();
                foreach (var connection in _lent.Keys.ToArray())
                    connection.Dispose();
                _lent.Clear();
                _resumed?.TrySetResult(true);
            }
        }

        private sealed class PooledConnection
        {
            public PooledConnection(DbConnection connection, DateTime created, DateTime returned)
            {
                Connection = connection;
                Created = created;
                Returned = returned;
            }

            public DbConnection Connection { get; }
            public DateTime Created { get; }
            public DateTime Returned { get; }
        }
    }
}
