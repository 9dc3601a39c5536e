/*
 * Runs SQL inside one DbTransaction and manages how the transaction ends. Every command is made
 * through CreateCommand, which binds it to the transaction. Actions queued with ExecuteAfterCommit
 * run only after a successful Commit. Bulk work is split into batches: queued DbQuery objects are
 * joined into multi-statement commands, and InsertRowsAsync puts several single-row inserts into
 * one command. Dispose disposes the transaction and falls back to closing the connection if that
 * fails. It then hands the connection to the release delegate, logging errors instead of throwing
 * them.
 */
namespace Shared.Storage.Databases
{
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.Database;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Logging;
    using Finkit.ManicTime.Shared.Profiling;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Sql;

    public class DatabaseTransaction : IDatabaseTransaction
    {
        private readonly Func<Type, DbType?> _getDbType;
        private readonly Action<DbConnection> _releaseConnection;
        private bool _disposed;

        /// <summary>
        /// Filled by ExecuteAfterCommit and run by Commit. Nothing in it runs on Rollback, and
        /// Dispose clears it.
        /// </summary>
        private readonly List<Action> _actionsAfterCommit = new List<Action>();

        protected DbTransaction Transaction { get; }
        protected DbConnection Connection { get; }
        /// <summary>
        /// Rows per insert command; with 5 columns, a full batch binds 500 parameters.
        /// </summary>
        protected virtual int MaxInsertBatchSize { get { return 100; } }
        /// <summary>
        /// Number of DbQuery objects joined into one command by the IEnumerable&lt;DbQuery&gt;
        /// overload of ExecuteNonQueryAsync.
        /// </summary>
        protected virtual int QueryBatchSize { get { return 50; } }
        public ISqlDatabase Database { get; }

        public DatabaseTransaction(ISqlDatabase database, DbTransaction transaction, Func<Type, DbType?> getDbType, Action<DbConnection> releaseConnection)
        {
            Database = database;
            Transaction = transaction;
            // Kept in its own property so Dispose can still close and release the connection after
            // the transaction has ended.
            Connection = transaction.Connection;
            _getDbType = getDbType;
            _releaseConnection = releaseConnection;
        }
        
        /// <summary>
        /// Disposing the transaction rolls back uncommitted work; if that throws, the connection is
        /// closed as a fallback. Either way, the release delegate runs in the inner finally, and
        /// the outer handler logs any failure from it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                _actionsAfterCommit.Clear();

                try
                {
                    Transaction.Dispose();
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);

                    try
                    {
                        Connection.Close();
                    }
                    catch (Exception e1)
                    {
                        ApplicationLog.WriteError(e1);
                    }
                }
                finally
                {
                    _releaseConnection(Connection);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
            finally
            {
                _disposed = true;
            }
        }
        
        public void ExecuteAfterCommit(Action action)
        {
            _actionsAfterCommit.Add(action);
        }

        public void Commit()
        {
            using (Profiler.Task("DatabaseTransaction.Commit", null))
            {
                Transaction.Commit();
                // The actions run only after Transaction.Commit returns without error, so a failed
                // commit runs none of them.
                _actionsAfterCommit.Each(action => action());
            }
        }

        public void Rollback()
        {
            Transaction.Rollback();
        }

        public async Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken)
        {
            return await ExecuteNonQueryAsync(sql, new DbQueryParameter[0], cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
                return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Joins up to QueryBatchSize statements with semicolons and sums the affected counts
        /// returned for each command. For example, 120 queries run as commands of 50, 50 and 20.
        /// All parameters of a batch share one command, so their names must be unique within that
        /// batch.
        /// </summary>
        public async Task<int> ExecuteNonQueryAsync(IEnumerable<DbQuery> queries, CancellationToken cancellationToken)
        {
            var count = 0;

            foreach (var batch in queries.Batch(QueryBatchSize))
            {
                count += await ExecuteNonQueryAsync(
                    string.Join(";", batch.Select(q => q.Sql)),
                    batch.SelectMany(q => q.Parameters).ToArray(), 
                    cancellationToken).ConfigureAwait(false);
            }

            return count;
        }

        public IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                foreach (var record in command.EnumerateValues())
                {
                    yield return record;
                }
            }
        }
        
        public virtual async Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
                await command.EnumerateValuesAsync(batchSize, onBatchReady, cancellationToken).ConfigureAwait(false);
        }

        public async Task<object> ExecuteScalarAsync(string sql, CancellationToken cancellationToken)
        {
            return await ExecuteScalarAsync(sql, new DbQueryParameter[0], cancellationToken).ConfigureAwait(false);
        }
        
        public virtual async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
                return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }
        
        public virtual async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
        {
            // The script runs within this transaction rather than on the bare connection.
            await Transaction.ExecuteScriptAsync(script, false, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Empty input returns at once. If any row's value count differs from the table's column
        /// count, the whole call fails before anything is written.
        /// </summary>
        public virtual async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
        {
            if (!rows.Any())
                return;
            
            if (rows.Any(r => r.Count != table.Columns.Length))
                throw new ArgumentException(string.Format("Invalid number of columns. Expected {0}.", table.Columns.Length));

            foreach (var batch in rows.Batch(MaxInsertBatchSize))
            {
                // One insert per row, each with its own index suffix. For table T(a,b) and two
                // rows this gives: insert into T(a,b) values (@a0,@b0);insert into T(a,b) values
                // (@a1,@b1).
                var sql = string.Join(";", batch.Select((_, i) => CreateInsertSql(table, i)));
                // Parameters are created with null values, row by row and then column by column,
                // in the same order as the placeholders.
                using (var command = CreateCommand(sql, CreateInsertCommandParameters(table.Columns, batch.Length)))
                {
                    var r = 0;
                    foreach (var row in batch)
                    {
                        for (var c = 0; c < row.Count; c++)
                        {
                            // With 3 columns, row 2 column 1 is parameter 3*2+1 = 7. A null value
                            // becomes DBNull.Value, which ADO.NET uses for SQL NULL; DbRow has
                            // already made any DateTime kind Unspecified.
                            command.Parameters[table.Columns.Length * r + c].Value = row[c] ?? DBNull.Value;
                        }
                    
                        r++;
                    }
                
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        protected DbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            var command = Connection.CreateCommand(sql, parameters.Select(p => Tuple.Create(p.Name, p.Value, _getDbType(p.Type))).ToArray());
            // Without this the command would not be enlisted in the transaction, and ADO.NET
            // providers commonly reject such a command while the connection has an open
            // transaction.
            command.Transaction = Transaction;
            return command;
        }
        
        /// <summary>
        /// The table name goes into the SQL as is, and column names pass only through
        /// EscapeColumnName. Placeholder names are the unescaped column name plus the row index.
        /// </summary>
        protected string CreateInsertSql(DbTable table, int index)
        {
            return 
                "insert into " + table.Name + "(" +
                string.Join(",", table.Columns.Select(c => EscapeColumnName(c.Name))) + 
                ") values (" +
                string.Join(",", table.Columns.Select(c => "@" + c.Name + index)) +
                ")";
        }

        protected DbQueryParameter[] CreateInsertCommandParameters(DbColumn[] columns, int count)
        {
            return Enumerable.Range(0, count)
                .SelectMany(i => columns.Select(c => new DbQueryParameter(c.Name + i, null, c.Type)))
                .ToArray();
        }

        /// <summary>
        /// Virtual hook; the base class applies no quoting.
        /// </summary>
        protected virtual string EscapeColumnName(string columnName)
        {
            return columnName;
        }
    }
}
