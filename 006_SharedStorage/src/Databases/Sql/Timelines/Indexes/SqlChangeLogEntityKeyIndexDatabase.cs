/*
 * Keeps a SQL index table that maps an entity type and key hash to an entity id and the change
 * sequence that set it. UpdateAsync creates the table when the index has no timestamp. In one
 * transaction it then saves the index record, deletes a row for each delete item and inserts a row
 * for each insert item. Because deletes run before inserts, a type and hash that appears in both
 * lists ends with the inserted row. DeleteItemsAsync removes rows by a change-sequence bound in
 * the same transaction as the index save. GetAsync looks up a single type and hash.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityKeyIndexDatabase : Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey.IChangeLogEntityKeyIndexDatabase
    {
        /// <summary>
        /// Shared helper for table names, connections, transactions and index records.
        /// </summary>
        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        /// <summary>
        /// Supplies the SQL for creating, inserting, deleting and reading rows of this table.
        /// </summary>
        private readonly ISqlChangeLogEntityKeyIndexDatabaseProvider _databaseProvider;

        public SqlChangeLogEntityKeyIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityKeyIndexDatabaseProvider databaseProvider)
        {
            _indexDatabase = indexDatabase;
            _databaseProvider = databaseProvider;
        }

        public async Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            EntityKeyItem[] deletes,
            EntityKeyItem[] inserts,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

            if (index.Timestamp == null)
                await _indexDatabase.EnsureIndexTableCreatedAsync(tableName, _databaseProvider.CreateIndexTableSqlScript(), cancellationToken).ConfigureAwait(false);

            using (var transaction = await _indexDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var updatedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, cancellationToken).ConfigureAwait(false);

                // The SQL text is built once and reused for every delete.
                var deleteSql = _databaseProvider.DeleteEntitySql(tableName);
                foreach (var delete in deletes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A delete is keyed only by entity type and key hash. The item's sequence and
                    // id are not sent.
                    await transaction.ExecuteNonQueryAsync(
                        deleteSql,
                        new DbQueryParameter[]
                        {
                            DbQueryParameter.Create("EntityType", delete.EntityType),
                            DbQueryParameter.Create("EntityKeyHash", delete.EntityKeyHash)
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                // Built once and reused for every insert.
                var insertSql = _databaseProvider.CreateEntitySql(tableName);
                foreach (var insert in inserts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await transaction.ExecuteNonQueryAsync(
                        insertSql,
                        new DbQueryParameter[]
                        {
                            DbQueryParameter.Create("EntityType", insert.EntityType),
                            DbQueryParameter.Create("EntityKeyHash", insert.EntityKeyHash),
                            DbQueryParameter.Create("CurrentChangeSequence", insert.CurrentChangeSequence),
                            DbQueryParameter.Create("EntityId", insert.EntityId),
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Commit follows every delete and insert, so the index record and the rows land
                // together.
                transaction.Commit();
                return updatedIndex;
            }
        }

        /// <summary>
        /// Unlike UpdateAsync, this never creates the table, so the index table must already exist.
        /// </summary>
        public async Task<ChangeLogIndex> DeleteItemsAsync(ChangeLogIndex index, int toChangeSequence, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

            using (var transaction = await _indexDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var updatedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, cancellationToken).ConfigureAwait(false);
                // Which rows count as below or at toChangeSequence is decided by the provider SQL.
                await transaction.ExecuteNonQueryAsync(
                    _databaseProvider.DeleteEntitiesSql(tableName),
                    new[] {DbQueryParameter.Create("ToChangeSequence", toChangeSequence)},
                    cancellationToken);
                // No cancellation check precedes this commit, unlike in UpdateAsync.
                transaction.Commit();
                return updatedIndex;
            }
        }

        public async Task<EntityKeyViewItem> GetAsync(string changeLogKey, string entityType, string keyHash, CancellationToken cancellationToken)
        {
            var changeLogIndex = await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityKeyIndex.Name, cancellationToken).ConfigureAwait(false);
            // Returns null when the index has no record.
            if (changeLogIndex == null)
                return null;

            var indexTableName = _indexDatabase.GetChangeLogIndexTableName(changeLogKey, ChangeLogEntityKeyIndex.Name);

            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return connection.EnumerateValues(
                        _databaseProvider.GetSql(indexTableName),
                        new []
                        {
                            DbQueryParameter.Create("EntityType", entityType), 
                            DbQueryParameter.Create("EntityKeyHash", keyHash)
                        })
                    .Select(r => new EntityKeyViewItem(r[0].AsInt32(), r[1].AsInt32()))
                    .SingleOrDefault();
        }
    }
}
