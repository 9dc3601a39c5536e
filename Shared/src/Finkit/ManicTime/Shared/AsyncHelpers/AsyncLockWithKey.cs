using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// One awaitable lock per key; a key's lock is dropped once nobody holds or waits for it.
    /// </summary>
    public class AsyncLockWithKey
    {
        private readonly Dictionary<string, Entry> _entries;

        public AsyncLockWithKey() : this(true)
        {
        }

        public AsyncLockWithKey(bool caseSensitive)
        {
            _entries = new Dictionary<string, Entry>(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        }

        public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            Entry entry;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new Entry();
                    _entries.Add(key, entry);
                }
                // The count is raised inside the dictionary lock before waiting, so a concurrent
                // Leave cannot remove this entry while this caller still needs it.
                entry.Count++;
            }

            try
            {
                await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed wait never took the semaphore, so only the count is
                // dropped, with no Release.
                Leave(key, entry);
                throw;
            }
            return new Releaser(this, key, entry);
        }

        private void Leave(string key, Entry entry)
        {
            lock (_entries)
            {
                // The last holder or waiter removes the key; the next LockAsync for that key
                // starts with a fresh entry.
                if (--entry.Count == 0)
                    _entries.Remove(key);
            }
        }

        private sealed class Entry
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
            public int Count;
        }

        private sealed class Releaser : IDisposable
        {
            private readonly AsyncLockWithKey _owner;
            private readonly string _key;
            private Entry _entry;

            public Releaser(AsyncLockWithKey owner, string key, Entry entry)
            {
                _owner = owner;
                _key = key;
                _entry = entry;
            }

            public void Dispose()
            {
                // Exchange makes a second Dispose a no-op, so the semaphore is released once per
                // acquisition.
                var entry = Interlocked.Exchange(ref _entry, null);
                if (entry == null)
                    return;
                entry.Semaphore.Release();
                _owner.Leave(_key, entry);
            }
        }
    }
}
