using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// An awaitable lock that lets many readers or one writer in; waiting writers go before new readers.
    /// </summary>
    public class AsyncReaderWriterLock
    {
        private readonly object _sync = new object();
        private readonly LinkedList<Waiter> _waitingWriters = new LinkedList<Waiter>();
        private readonly LinkedList<Waiter> _waitingReaders = new LinkedList<Waiter>();
        private int _readers;
        private bool _writer;

        public Task<IDisposable> ReaderLockAsync(CancellationToken cancellationToken)
        {
            return ReaderLockAsync(Timeout.InfiniteTimeSpan, cancellationToken);
        }

        /// <summary>
        /// Throws <see cref="TimeoutException"/> when the lock was not taken within the timeout.
        /// </summary>
        public Task<IDisposable> ReaderLockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            lock (_sync)
            {
                // A reader goes straight in only when no writer holds or waits; otherwise a steady
                // flow of readers could keep a waiting writer out forever.
                if (!_writer && _waitingWriters.Count == 0)
                {
                    _readers++;
                    return Task.FromResult<IDisposable>(new Releaser(this, false));
                }
                return Wait(_waitingReaders, false, timeout, cancellationToken);
            }
        }

        public Task<IDisposable> WriterLockAsync(CancellationToken cancellationToken)
        {
            return WriterLockAsync(Timeout.InfiniteTimeSpan, cancellationToken);
        }

        public Task<IDisposable> WriterLockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            lock (_sync)
            {
                if (!_writer && _readers == 0)
                {
                    _writer = true;
                    return Task.FromResult<IDisposable>(new Releaser(this, true));
                }
                return Wait(_waitingWriters, true, timeout, cancellationToken);
            }
        }

        /// <summary>
        /// Always called under _sync. The cancellation callback and the timer both go through
        /// Abandon, and only the first of cancel, timeout or grant takes effect.
        /// </summary>
        private Task<IDisposable> Wait(LinkedList<Waiter> queue, bool writer, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var waiter = new Waiter(new Releaser(this, writer));
            var node = queue.AddLast(waiter);
            // A token that can never be cancelled gets no registration; the default Registration
            // does nothing when disposed.
            if (cancellationToken.CanBeCanceled)
                waiter.Registration = cancellationToken.Register(() => Abandon(queue, node, () => waiter.Completion.TrySetCanceled(cancellationToken)));
            // An infinite timeout starts no timer; otherwise the timer fires once, since its
            // period is infinite.
            if (timeout != Timeout.InfiniteTimeSpan)
            {
                waiter.Timer = new Timer(_ => Abandon(queue, node, () => waiter.Completion.TrySetException(new TimeoutException("The lock was not acquired in time."))),
                    null, timeout, Timeout.InfiniteTimeSpan);
            }
            return waiter.Completion.Task;
        }

        private void Abandon(LinkedList<Waiter> queue, LinkedListNode<Waiter> node, Action complete)
        {
            lock (_sync)
            {
                // A node with no list was already granted or abandoned, so a late cancel or
                // timeout does nothing.
                if (node.List == null)
                    return;
                queue.Remove(node);
                node.Value.Dispose();
                complete();
                // Dropping a waiting writer can unblock readers queued behind it. With one reader
                // holding, writer W waiting and reader R queued, W timing out lets R in at once.
                if (!_writer && _waitingWriters.Count == 0)
                    ReleaseWaiters();
            }
        }

        private void Release(bool writer)
        {
            lock (_sync)
            {
                if (writer)
                    _writer = false;
                else
                    _readers--;
                ReleaseWaiters();
            }
        }

        /// <summary>
        /// Runs under _sync. The first waiting writer goes next, but only once every reader has
        /// left; with no writer waiting, all queued readers go in together.
        /// </summary>
        private void ReleaseWaiters()
        {
            if (_writer)
                return;
            if (_waitingWriters.Count > 0)
            {
                if (_readers > 0)
                    return;
                var waiter = _waitingWriters.First.Value;
                _waitingWriters.RemoveFirst();
                _writer = true;
                // The timer and registration are stopped before the task completes; a callback
                // already running finds the node out of its list.
                waiter.Dispose();
                waiter.Completion.TrySetResult(waiter.Releaser);
                return;
            }
            while (_waitingReaders.Count > 0)
            {
                var waiter = _waitingReaders.First.Value;
                _waitingReaders.RemoveFirst();
                _readers++;
                waiter.Dispose();
                waiter.Completion.TrySetResult(waiter.Releaser);
            }
        }

        private sealed class Waiter : IDisposable
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting code from running inline while
            /// _sync is held by TrySetResult.
            /// </summary>
            public readonly TaskCompletionSource<IDisposable> Completion = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly IDisposable Releaser;
            public CancellationTokenRegistration Registration;
            public Timer Timer;

            public Waiter(IDisposable releaser)
            {
                Releaser = releaser;
            }

            public void Dispose()
            {
                Registration.Dispose();
                Timer?.Dispose();
            }
        }

        private sealed class Releaser : IDisposable
        {
            private AsyncReaderWriterLock _owner;
            private readonly bool _writer;

            public Releaser(AsyncReaderWriterLock owner, bool writer)
            {
                _owner = owner;
                _writer = writer;
            }

            public void Dispose()
            {
                // Exchange makes a second Dispose a no-op, so the count or writer flag is released
                // once.
                Interlocked.Exchange(ref _owner, null)?.Release(_writer);
            }
        }
    }
}
