using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// In-memory locks by key. Many keys are taken together in a fixed order, so two callers
    /// locking overlapping sets cannot deadlock. A lock that is not taken within the timeout
    /// throws <see cref="TimeoutException"/>.
    /// </summary>
    public class LockService : IDisposable
    {
        /// <summary>
        /// One semaphore per key, made on first use; entries are never removed, so the map grows
        /// with every distinct key.
        /// </summary>
        private readonly Dictionary<string, SemaphoreSlim> _locks = new Dictionary<string, SemaphoreSlim>();
        private bool _disposed;

        public async Task<IDisposable> LockSingleAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var semaphore = GetSemaphore(key);
            // Cancellation throws OperationCanceledException instead of returning false.
            if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                throw new TimeoutException($"Could not lock {key} within {timeout}.");
            // Disposing the result releases the lock; a second dispose does nothing.
            return new Releaser(new[] { semaphore });
        }

        public async Task<IDisposable> LockManyAsync(IEnumerable<string> keys, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var taken = new List<SemaphoreSlim>();
            // One deadline for all keys, so the timeout bounds the whole call, not each key.
            var deadline = DateTime.UtcNow + timeout;
            try
            {
                // Distinct stops a repeated key from waiting on itself; ordinal order is the fixed
                // order that prevents deadlock.
                foreach (var key in keys.Distinct().OrderBy(k => k, StringComparer.Ordinal))
                {
                    var semaphore = GetSemaphore(key);
                    var left = deadline - DateTime.UtcNow;
                    // Once past the deadline, a zero wait still takes a lock that happens to be
                    // free.
                    if (!await semaphore.WaitAsync(left < TimeSpan.Zero ? TimeSpan.Zero : left, cancellationToken).ConfigureAwait(false))
                        throw new TimeoutException($"Could not lock {key} within {timeout}.");
                    taken.Add(semaphore);
                }
            }
            catch
            {
                // On timeout or cancellation, release whatever was already taken before
                // rethrowing.
                new Releaser(taken).Dispose();
                throw;
            }
            return new Releaser(taken);
        }

        public bool IsLocked(string key)
        {
            // Only a snapshot; the lock can be taken or released right after this returns.
            lock (_locks)
                return _locks.TryGetValue(key, out var semaphore) && semaphore.CurrentCount == 0;
        }

        private SemaphoreSlim GetSemaphore(string key)
        {
            lock (_locks)
            {
                // After Dispose, no new locks are handed out; locks already held still release
                // normally.
                if (_disposed)
                    throw new ObjectDisposedException(nameof(LockService));
                if (!_locks.TryGetValue(key, out var semaphore))
                {
                    semaphore = new SemaphoreSlim(1, 1);
                    _locks.Add(key, semaphore);
                }
                return semaphore;
            }
        }

        /// <summary>
        /// Only blocks new requests; it neither releases nor disposes the semaphores.
        /// </summary>
        public void Dispose()
        {
            lock (_locks)
                _disposed = true;
        }

        private sealed class Releaser : IDisposable
        {
            private IList<SemaphoreSlim> _semaphores;

            public Releaser(IList<SemaphoreSlim> semaphores)
            {
                _semaphores = semaphores;
            }

            public void Dispose()
            {
                // The exchange makes release happen once, even when two threads dispose at the
                // same time.
                var semaphores = Interlocked.Exchange(ref _semaphores, null);
                if (semaphores == null)
                    return;
                foreach (var semaphore in semaphores)
                    semaphore.Release();
            }
        }
    }
}
