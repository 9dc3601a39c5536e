/*
 * Stores reference counts per entity for one change log in an index table of its own, and reads
 * them back. UpdateAsync creates the table when the index has no timestamp yet. It then opens one
 * transaction on the shared SqlChangeLogIndexDatabase, saves the index record and applies deletes,
 * updates and inserts in that order, committing only after every step has passed.
 * GetEntityReferenceCountAsync first looks up the index record, then reads the table in batches
 * and reports zero for entities that have no row.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityReferenceCountIndexDatabase : IChangeLogEntityReferenceCountIndexDatabase
    {
        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        private readonly ISqlChangeLogEntityReferenceCountIndexDatabaseProvider _databaseProvider;

        public SqlChangeLogEntityReferenceCountIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityReferenceCountIndexDatabaseProvider databaseProvider)
        {
            _indexDatabase = indexDatabase;
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Returns the index as saved by SaveChangeLogIndexAsync. Any exception, such as a row
        /// count mismatch or a cancellation, leaves the transaction uncommitted, so the index
        /// record and the rows are written together or not at all.
        /// </summary>
        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, int[] deletes, EntityReferenceCountItem[] updates, EntityReferenceCountItem[] inserts, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

            // A null timestamp marks an index that has not been saved yet. Its table script runs
            // on a separate connection before the transaction starts.
            if (index.Timestamp == null)
                await _indexDatabase
                    .EnsureIndexTableCreatedAsync(tableName, _databaseProvider.CreateIndexTableSqlScript(), cancellationToken)
                    .ConfigureAwait(false);

            using (var transaction = await _indexDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var updatedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, cancellationToken).ConfigureAwait(false);

                // Deletes go in batches of 500 ids, and each id is bound to its own numbered
                // parameter; a batch of 3 ids binds EntityId0, EntityId1 and EntityId2. Each id
                // must remove exactly one row, otherwise the whole update fails.
                foreach (var deleteBatch in deletes.Batch(500))
                {
                    var parameters = deleteBatch.Select((id, i) => DbQueryParameter.Create("EntityId" + i, id)).ToArray();

                    var sql = _databaseProvider.DeleteEntitiesSql(tableName, parameters.Select(p => p.Name));

                    var deleteCount = await transaction.ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false);

                    if (deleteCount != deleteBatch.Length)
                        throw new System.InvalidOperationException($"Invalid delete count. Should be {deleteBatch.Length}, but is {deleteCount}.");
                }

                var updateSql = _databaseProvider.UpdateEntitySql(tableName);

                // Each update must change exactly one row, so an entity that has no row yet makes
                // the method throw; it is not inserted.
                foreach (var item in updates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var updateCount = await transaction.ExecuteNonQueryAsync(
                        updateSql,
                        new[]
                        {
                            DbQueryParameter.Create("EntityId", item.EntityId),
                            DbQueryParameter.Create("ReferenceCount", item.ReferenceCount),
                        },
                        cancellationToken).ConfigureAwait(false);

                    if (updateCount != 1)
                        throw new System.InvalidOperationException($"Invalid delete count. Should be 1, but is {updateCount}.");
                }

                var insertSql = _databaseProvider.CreateEntitySql(tableName);

                // The row count returned for an insert is not checked.
                foreach (var item in inserts)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    await transaction.ExecuteNonQueryAsync(
                        insertSql,
                        new[]
                        {
                            DbQueryParameter.Create("EntityId", item.EntityId),
                            DbQueryParameter.Create("ReferenceCount", item.ReferenceCount),
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                cancellationToken.ThrowIfCancellationRequested();

                transaction.Commit();

                return updatedIndex;
            }
        }

        /// <summary>
        /// Returns counts in the same order as entityIds. Empty input returns an empty array. When
        /// there is no index record, the result is an array of zeros with the input's length.
        /// </summary>
        public async Task<int[]> GetEntityReferenceCountAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken)
        {
            if (!entityIds.Any())
                return new int[0];

            var index = await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityReferenceCountIndex.Name, cancellationToken).ConfigureAwait(false);
            
            if (index == null)
                return new int[entityIds.Length];

            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

                var referenceCountByEntityId = new System.Collections.Generic.Dictionary<int, int>();

                // Batches of 500 ids are queried the same way as in UpdateAsync. Each result row
                // is read as the entity id in column 0 and its count in column 1.
                foreach (var entityIdBatch in entityIds.Batch(500))
                {
                    var parameters = entityIdBatch.Select((id, i) => DbQueryParameter.Create("EntityId" + i, id)).ToArray();

                    connection.EnumerateValues(_databaseProvider.GetEntitiesSql(tableName, parameters.Select(p => p.Name)), parameters)
                        .Each(r => referenceCountByEntityId.Add(r[0].AsInt32(), r[1].AsInt32()));
                }

                // Ids with no row get 0 through GetValueOrDefault.
                return entityIds.Select(id => referenceCountByEntityId.GetValueOrDefault(id)).ToArray();
            }
        }
    }
}
