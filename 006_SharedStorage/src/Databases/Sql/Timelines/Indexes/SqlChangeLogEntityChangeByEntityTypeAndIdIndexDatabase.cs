/*
 * Maintains a SQL index table keyed by entity type and id, holding each entity's current change
 * sequence and change type, plus an optional serialized base state. UpdateAsync creates the table
 * when the index has no timestamp. It then saves the index record in one transaction, runs the
 * updates and after them the inserts, and commits. GetExistingEntityIdsAsync narrows a set of ids,
 * in batches of 100, to those present in the table. GetAsync pages through the entities of one
 * type from a starting id, up to a maximum count. Both reads return an empty array when no index
 * record exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase : IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase
    {
        /// <summary>
        /// Shared helper for table names, connections, transactions and index records.
        /// </summary>
        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        /// <summary>
        /// Source of the dialect-specific SQL for this index table.
        /// </summary>
        private readonly ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider _databaseProvider;

        public SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider databaseProvider)
        {
            _indexDatabase = indexDatabase;
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Returns the subset of entityIds found in the index table, or an empty array when there
        /// is no index record.
        /// </summary>
        public async Task<int[]> GetExistingEntityIdsAsync(string changeLogKey, IEnumerable<int> entityIds, CancellationToken cancellationToken)
        {
            var changeLogIndex = await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name, cancellationToken).ConfigureAwait(false);
            if (changeLogIndex == null)
                return new int[0];

            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return EnumerateExistingEntities(connection, changeLogIndex, entityIds, cancellationToken).ToArray();
        }

        public async Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            ChangeLogEntityChangeWithBaseState[] updates,
            ChangeLogEntityChangeWithBaseState[] inserts,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

            // The table is created only for an index that was never saved, and this happens
            // outside the transaction.
            if (index.Timestamp == null)
                await _indexDatabase.EnsureIndexTableCreatedAsync(tableName, _databaseProvider.CreateIndexTableSqlScript(), cancellationToken).ConfigureAwait(false);

            using (var transaction = await _indexDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The index record is saved in the same transaction as the rows, so both commit
                // together or not at all.
                var updatedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, cancellationToken).ConfigureAwait(false);

                // Updates pass only the id, sequence and change type. Entity type and base state
                // are written only by the inserts below.
                foreach (var entry in updates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await transaction.ExecuteNonQueryAsync(
                        _databaseProvider.UpdateEntitySql(tableName),
                        new DbQueryParameter[]
                        {
                            DbQueryParameter.Create("EntityId", entry.EntityId),
                            DbQueryParameter.Create("CurrentChangeSequence", entry.CurrentChangeSequence),
                            DbQueryParameter.Create<byte>("CurrentChangeType", (byte)entry.CurrentChangeType)
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                // Inserts run after all updates within the same transaction.
                foreach (var insert in inserts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await transaction.ExecuteNonQueryAsync(
                        _databaseProvider.CreateEntitySql(tableName),
                        new DbQueryParameter[]
                        {
                            DbQueryParameter.Create("EntityId", insert.EntityId),
                            DbQueryParameter.Create("EntityType", insert.EntityType),
                            DbQueryParameter.Create("CurrentChangeSequence", insert.CurrentChangeSequence),
                            DbQueryParameter.Create<byte>("CurrentChangeType", (byte)insert.CurrentChangeType),
                            DbQueryParameter.Create<byte[]>("BaseState", insert.BaseState == null ? null : ValueSerializer.Serialize(insert.BaseState))
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Commit happens only once every update and insert has run. Cancellation just
                // before it leaves the transaction uncommitted.
                transaction.Commit();
                return updatedIndex;
            }
        }

        /// <summary>
        /// Returns an empty array when no index record exists. The range and count are passed
        /// straight to the provider SQL as parameters.
        /// </summary>
        public async Task<ChangeLogEntityChangeWithBaseState[]> GetAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount, CancellationToken cancellationToken)
        {
            var changeLogIndex = await _indexDatabase.GetChangeLogIndexAsync(
                changeLogKey,
                ChangeLogEntityChangeByEntityTypeAndIdIndex.Name,
                cancellationToken).ConfigureAwait(false);

            if (changeLogIndex == null)
                return new ChangeLogEntityChangeWithBaseState[0];

            var tableName = _indexDatabase.GetChangeLogIndexTableName(changeLogKey, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name);

            using (var connection =
                await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Columns are read by position: 0 is the id, 1 the sequence, 2 the change type
                // byte, and 3 the base state bytes. The entity type is taken from the argument,
                // not from the row.
                return connection.EnumerateValues(
                        _databaseProvider.GetEntitiesSql(tableName),
                        new[]
                        {
                            DbQueryParameter.Create("EntityType", entityType),
                            DbQueryParameter.Create("FromEntityId", fromEntityId),
                            DbQueryParameter.Create("MaxCount", maxCount)
                        })
                    .Select(r => new ChangeLogEntityChangeWithBaseState(
                        r[0].AsInt32(),
                        entityType,
                        r[1].AsInt32(),
                        (ChangeType)r[2].AsByte(),
                        r[3].IsNull() ? null : ValueSerializer.Deserialize(r[3] as byte[])))
                    .ToArray();
            }
        }

        /// <summary>
        /// Lazy iterator, so it must be drained while the connection is open.
        /// </summary>
        private IEnumerable<int> EnumerateExistingEntities(IDatabaseConnection connection, ChangeLogIndex index, IEnumerable<int> entityIds, CancellationToken cancellationToken)
        {
            var indexTableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

            foreach (var batch in entityIds.Batch(100))
            {
                // The parameters are named @EntityId0 upward, restarting for each batch of at most
                // 100 ids.
                var parameters = batch.Select((id, i) => DbQueryParameter.Create("@EntityId" + i, id)).ToArray();
                var result = connection.EnumerateValues(
                        _databaseProvider.GetEntityIdsSql(indexTableName, parameters.Select(p => p.Name)),
                        parameters)
                    .Select(r => r[0].AsInt32());

                foreach (var r in result)
                {
                    // Cancellation is checked before each returned id, so a batch with no matching
                    // rows runs without a check.
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return r;
                }
            }
        }
    }
}
