/*
 * Stores and reads a per-change-log SQL index table that records, for each entity id, its current
 * change sequence and change type. UpdateAsync creates the table only when the index has no
 * timestamp yet. It then saves the index record and upserts each entry in one transaction,
 * committing only after every row is written. GetAsync first loads the index record and returns an
 * empty array when the record is missing or has never indexed a change. Otherwise it streams rows
 * through EnumerateEntries in batches of 100 ids. Table names, connections and transactions come
 * from the shared SqlChangeLogIndexDatabase, and the SQL text comes from the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using IChangeLogEntityChangeByEntityIdIndexDatabase = Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId.IChangeLogEntityChangeByEntityIdIndexDatabase;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityChangeByEntityIdIndexDatabase : IChangeLogEntityChangeByEntityIdIndexDatabase
    {
        /// <summary>
        /// Shared helper that derives table names, opens connections and transactions, and loads
        /// and saves index records.
        /// </summary>
        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        /// <summary>
        /// Supplies the dialect-specific SQL for creating, upserting and reading this index's
        /// table.
        /// </summary>
        private readonly ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider _databaseProvider;

        public SqlChangeLogEntityChangeByEntityIdIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider databaseProvider)
        {
            _indexDatabase = indexDatabase;
            _databaseProvider = databaseProvider;
        }

        public async Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            ChangeLogEntityChange[] entries,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The name is built from the change-log key and the index name, so each log and index
            // pair gets its own table.
            var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

            // A null timestamp is taken to mean the index was never saved. Table creation runs
            // before, and outside, the transaction below.
            if (index.Timestamp == null)
                await _indexDatabase.EnsureIndexTableCreatedAsync(tableName, _databaseProvider.CreateIndexTableSqlScript(), cancellationToken).ConfigureAwait(false);

            using (var transaction = await _indexDatabase.StartTransactionAsync(cancellationToken))
            {
                // Saving the index record inside the same transaction as the rows means the record
                // and its rows commit together. The saved index, not the input, is what the caller
                // gets back.
                var updatedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, cancellationToken).ConfigureAwait(false);

                foreach (var entry in entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // One upsert per entry. The change type is narrowed to a byte for storage and
                    // cast back to ChangeType when read.
                    await transaction.ExecuteNonQueryAsync(
                        _databaseProvider.CreateOrUpdateEntitySql(tableName),
                        new DbQueryParameter[]
                        {
                            DbQueryParameter.Create("EntityId", entry.EntityId),
                            DbQueryParameter.Create("CurrentChangeSequence", entry.CurrentChangeSequence),
                            DbQueryParameter.Create<byte>("CurrentChangeType", (byte)entry.CurrentChangeType)
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                // If cancellation arrives after the last row, Commit is skipped and the using
                // block disposes the transaction uncommitted.
                cancellationToken.ThrowIfCancellationRequested();
                transaction.Commit();
                return updatedIndex;
            }
        }

        public async Task<ChangeLogEntityChange[]> GetAsync(string changeLogKey, IEnumerable<int> entityIds, CancellationToken cancellationToken)
        {
            var changeLogIndex = await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityChangeByEntityIdIndex.Name, cancellationToken).ConfigureAwait(false);
            // Returns an empty array both when there is no index record and when the record has
            // not indexed any change yet.
            if (changeLogIndex?.LastIndexedChangeId == null)
                return new ChangeLogEntityChange[0];

            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // ToArray runs the lazy iterator while the connection is still open. Returning the
                // bare enumerable would read from a disposed connection.
                return EnumerateEntries(connection, changeLogIndex, entityIds, cancellationToken).ToArray();
            }
        }

        private IEnumerable<ChangeLogEntityChange> EnumerateEntries(IDatabaseConnection connection, ChangeLogIndex changeLogIndex, IEnumerable<int> entityIds, CancellationToken cancellationToken)
        {
            var tableName = _indexDatabase.GetChangeLogIndexTableName(changeLogIndex.ChangeLogKey, changeLogIndex.IndexName);
            
            // must make batches
            foreach (var batch in entityIds.Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The parameter suffix restarts for each batch. For 250 ids, the batches hold 100,
                // 100 and 50 ids, and the last batch uses @EntityId0 to @EntityId49.
                var parameters = batch.Select((id, i) => DbQueryParameter.Create("@EntityId" + i, id)).ToArray();
                // Columns are read by position: 0 is the entity id, 1 the change sequence, and 2
                // the change type byte.
                var result = connection.EnumerateValues(
                    _databaseProvider.GetEntriesSql(tableName, parameters.Select(p => p.Name)),
                    parameters)
                    .Select(r => new ChangeLogEntityChange(r[0].AsInt32(), r[1].AsInt32(), (ChangeType)r[2].AsByte()));

                foreach (var entry in result)
                    yield return entry;
            }
        }
    }
}
