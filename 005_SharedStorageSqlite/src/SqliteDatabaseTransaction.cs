/*
 * Runs SQL inside one DbTransaction for SqliteDatabase, with the same per-call command disposal
 * and linked-token handling as SqliteDatabaseConnection. InsertRowsAsync inserts rows one
 * statement at a time, reusing a single command whose parameter values are overwritten for each
 * row. The release callback comes from SqliteDatabase, so releasing the connection also drops that
 * database's writer lock.
 */
using Finkit.ManicTime.Shared.Database;
using Shared.Storage.Databases;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Sqlite
{
    public class SqliteDatabaseTransaction : DatabaseTransaction
    {
        protected override int QueryBatchSize => 1;

        public SqliteDatabaseTransaction(SqliteDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
            : base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
        {
        }

        /// <summary>
        /// The command and token source live until every batch has been passed to onBatchReady.
        /// </summary>
        public override async Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize,
                                                        Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
            {
                await command.EnumerateValuesAsync(batchSize, onBatchReady, cancellationTokenSource?.Token ?? cancellationToken)
                             .ConfigureAwait(false);
            }
        }

        public override async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
                return await command.ExecuteNonQueryAsync(cancellationTokenSource?.Token ?? cancellationToken)
                                    .ConfigureAwait(false);
        }

        public override async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
                return await command.ExecuteScalarAsync(cancellationTokenSource?.Token ?? cancellationToken)
                                    .ConfigureAwait(false);
        }

        /// <summary>
        /// An empty array returns before any command is built.
        /// </summary>
        public override async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
        {
            if (!rows.Any())
                return;

            // All rows are checked before any insert runs, so a column count mismatch inserts
            // nothing and leaves the transaction unchanged.
            if (rows.Any(r => r.Count != table.Columns.Length))
                throw new ArgumentException($"Invalid number of columns. Expected {table.Columns.Length}.");

            using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
            using (var command = CreateCommand(CreateInsertSql(table, 0), CreateInsertCommandParameters(table.Columns, 1)))
            {
                foreach (var row in rows)
                {
                    // Parameter i is bound to column i; a C# null is replaced with DBNull.Value,
                    // because ADO.NET sends only DBNull as SQL NULL.
                    for (int i = 0; i < row.Count; i++)
                        command.Parameters[i].Value = row[i] ?? DBNull.Value;

                    // Rows run strictly in order; a failure stops the loop, and rows already
                    // inserted stay in the transaction until it is committed or rolled back.
                    await command.ExecuteNonQueryAsync(cancellationTokenSource?.Token ?? cancellationToken)
                                 .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The script runs through Transaction, so its statements become part of this transaction.
        /// </summary>
        public override async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
        {
            using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
                await Transaction.ExecuteScriptAsync(script, cancellationToken: cancellationTokenSource?.Token ?? cancellationToken)
                                 .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null for uncancellable tokens; callers then use the original token through ??.
        /// </summary>
        static CancellationTokenSource CreateCancellationTokenSourceIfNeeded(CancellationToken cancellationToken)
        {
            return cancellationToken.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                : null;
        }
    }
}
