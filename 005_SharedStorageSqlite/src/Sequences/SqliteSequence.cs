/*
 * Keeps named integer counters in a Sequence table, keyed by Name. It can read a counter's current
 * value, set it, reserve the next block of values, or delete the counter. Set and next-value first
 * try an update and insert the row only when the update touched nothing, so a counter comes into
 * being on first use. Both run inside a profiler scope and rethrow any failure as an
 * InvalidOperationException carrying the name and the value or increment.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.Sqlite.Sequences
{
    public class SqliteSequence : ISqlSequence
    {
        public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name,
            CancellationToken cancellationToken)
        {
            // Reads the stored value without changing it; the nullable result comes from
            // AsNullableInt32 applied to the scalar.
            return (await queryable.ExecuteScalarAsync("select Value From Sequence where Name = @Name",
                new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false)).AsNullableInt32();
        }

        public async Task SetCurrentValueAsync(IDatabaseQueryable queryable, string name, int value, bool immediateCommit,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqliteSequence) + ".SetCurrentValue"))
            {
                try
                {
                    // The same two parameters serve both the update and the fallback insert, so a
                    // new row starts at exactly the requested value.
                    var queryParameters = new[]
                    {
                        DbQueryParameter.Create("Name", name),
                        DbQueryParameter.Create("Value", value),
                    };

                    // Update current sequence value
                    var numberOfRecordsAffected =
                        await
                            queryable.ExecuteNonQueryAsync("update Sequence set Value = @Value where Name = @Name",
                                queryParameters, cancellationToken).ConfigureAwait(false);

                    // If no records were affected Sequence does not exist yet
                    if (numberOfRecordsAffected == 0)
                        await
                            queryable.ExecuteNonQueryAsync(
                                "insert into Sequence(Name, Value) values(@Name, @Value)", queryParameters,
                                cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Error updating sequence: {name}, {value}", e);
                }
            }
        }

        /// <summary>
        /// Reserves incrementBy consecutive values and returns the first one. With Value 10 and
        /// incrementBy 5, the update stores 15 and the method returns 15 - 5 + 1 = 11, so the
        /// caller owns 11 to 15. Being virtual, a subclass may replace this logic.
        /// </summary>
        public virtual async Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy,
            bool immediateCommit, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqliteSequence) + ".GetNextValue"))
            {
                try
                {
                    // Update current sequence value
                    var numberOfRecordsAffected =
                        await
                            queryable.ExecuteNonQueryAsync(
                                "update Sequence set Value = Value + @IncrementBy where Name = @Name",
                                new[]
                                {
                                    DbQueryParameter.Create("Name", name),
                                    DbQueryParameter.Create("IncrementBy", incrementBy),
                                }, cancellationToken).ConfigureAwait(false);

                    // If no records were affected Sequence does not exist yet
                    if (numberOfRecordsAffected == 0)
                    {
                        // A new counter is stored as incrementBy, so values 1 to incrementBy are
                        // handed out now and the next call continues after them.
                        await
                            queryable.ExecuteNonQueryAsync(
                                "insert into Sequence(Name, Value) values(@Name, @Value)",
                                new[]
                                {
                                    DbQueryParameter.Create("Name", name),
                                    DbQueryParameter.Create("Value", incrementBy),
                                }, cancellationToken).ConfigureAwait(false);

                        // We want to start from 1, not from incrementBy
                        return 1;
                    }

                    // Reads the value back after the update, because the update statement itself
                    // does not return it.
                    var seqValue =
                        (await
                            queryable.ExecuteScalarAsync("select Value from Sequence where Name = @Name",
                                new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false)).AsInt32();

                    return seqValue - incrementBy + 1;
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Error updating sequence: {name}, {incrementBy}", e);
                }
            }
        }

        public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name,
            CancellationToken cancellationToken)
        {
            var numberOfRecordsAffected =
                await
                    queryable.ExecuteNonQueryAsync("delete from Sequence where Name = @Name",
                        new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false);

            // True only when exactly one row was deleted; a name with no row gives false.
            return numberOfRecordsAffected == 1;
        }
    }
}
