using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Database;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests.Framework
{
    public class ConcurrencyTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task A_paused_pool_waits_for_lent_connections_and_holds_requests_until_resumed()
        {
            // Each connection opens its own in-memory SQLite database, so no data is shared
            // between connections.
            var pool = new DbConnectionPool(() => new SqliteConnection("Data Source=:memory:"), (c, ct) => c.OpenAsync(ct), 2,
                TimeSpan.FromMinutes(1), TimeSpan.FromHours(1), "test");
            var lent = await pool.GetConnectionAsync(None);

            // A pause cannot complete while a connection is still lent out.
            var pause = pool.PauseAsync(None);
            Assert.False(pause.IsCompleted);
            pool.ReleaseConnection(lent);
            await pause;
            // Connections returned to a paused pool are closed.
            Assert.Equal(ConnectionState.Closed, lent.State);

            // A request made during the pause is held. It is still open after 50 ms and is only
            // served after Resume.
            var request = pool.GetConnectionAsync(None);
            await Task.Delay(50);
            Assert.False(request.IsCompleted);
            pool.Resume();
            Assert.Equal(ConnectionState.Open, (await request).State);
        }

        [Fact]
        public async Task A_reader_waits_for_the_writer_and_times_out()
        {
            var readerWriterLock = new AsyncReaderWriterLock();
            // While the writer lock is held, a reader gives up with TimeoutException after 50 ms.
            using (await readerWriterLock.WriterLockAsync(None))
                await Assert.ThrowsAsync<TimeoutException>(() => readerWriterLock.ReaderLockAsync(TimeSpan.FromMilliseconds(50), None));
            // Two readers can hold the lock at the same time.
            using (await readerWriterLock.ReaderLockAsync(TimeSpan.FromMilliseconds(50), None))
            using (await readerWriterLock.ReaderLockAsync(TimeSpan.FromMilliseconds(50), None))
            {
            }
        }

        [Fact]
        public async Task Locks_on_overlapping_keys_are_taken_in_one_order_and_a_held_key_times_out()
        {
            var lockService = new LockService();
            // The keys are given out of order. The second request overlaps on "a" and also wants
            // "c".
            var first = await lockService.LockManyAsync(new[] { "b", "a" }, TimeSpan.FromSeconds(1), None);
            var second = lockService.LockManyAsync(new[] { "a", "c" }, TimeSpan.FromSeconds(5), None);

            await Assert.ThrowsAsync<TimeoutException>(() => lockService.LockSingleAsync("a", TimeSpan.FromMilliseconds(50), None));
            // "c" is still free while the second request waits on "a". Keys are taken in one
            // order, so "a" is taken before "c".
            Assert.False(lockService.IsLocked("c"));
            Assert.False(second.IsCompleted);
            // Releasing "a" and "b" lets the second request take "a" and then "c".
            first.Dispose();
            (await second).Dispose();
            Assert.False(lockService.IsLocked("a"));
        }
    }
}
