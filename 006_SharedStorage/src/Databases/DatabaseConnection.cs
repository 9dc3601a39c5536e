/*
 * Wraps an open DbConnection so SQL can be run outside a transaction. Each query method builds a
 * command from the SQL and its DbQueryParameter list, runs it and disposes it. The connection
 * itself stays open across calls. Dispose hands it to the release delegate supplied by the
 * creator; it does not close it here.
 */
namespace Shared.Storage.Databases
{
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.Database;
    using Finkit.ManicTime.Shared.Logging;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Sql;

    public class DatabaseConnection : IDatabaseConnection
    {
        /// <summary>
        /// Maps a parameter's declared CLR type to a DbType; a null result is passed along with the
        /// parameter.
        /// </summary>
        private readonly Func<Type, DbType?> _getDbType;
        /// <summary>
        /// Called with the connection on Dispose; what happens to the connection after that is up
        /// to the creator.
        /// </summary>
        private readonly Action<DbConnection> _releaseConnection;
        private bool _disposed;
        
        protected DbConnection Connection { get; }
        public ISqlDatabase Database { get; }

        public DatabaseConnection(ISqlDatabase database, DbConnection connection, Func<Type, DbType?> getDbType, Action<DbConnection> releaseConnection)
        {
            Database = database;
            Connection = connection;
            _getDbType = getDbType;
            _releaseConnection = releaseConnection;
        }
        
        /// <summary>
        /// A second call returns at once. A failure while releasing is logged, not thrown, and the
        /// object still counts as disposed, so the release is never retried.
        /// </summary>
        public virtual void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                DisposeConnection(Connection);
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
        
        protected void DisposeConnection(DbConnection connection)
        {
            // Releases the Connection property; in the call from Dispose it is the same object as
            // the argument.
            _releaseConnection(Connection);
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
        /// Because this is an iterator, the command is created only when enumeration starts and is
        /// disposed when it ends. Results must therefore be consumed before the connection is
        /// disposed.
        /// </summary>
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
        
        /// <summary>
        /// Batching and the calls to onBatchReady happen in the command's EnumerateValuesAsync; the
        /// command stays alive until that call completes.
        /// </summary>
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
        
        /// <summary>
        /// The script runs directly on the connection, with no transaction attached.
        /// </summary>
        public virtual async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
        {
            await Connection.ExecuteScriptAsync(script, cancellationToken).ConfigureAwait(false);
        }

        protected DbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            // Each parameter becomes a (name, value, DbType?) tuple, and the type lookup runs once
            // per parameter for each command.
            return Connection.CreateCommand(sql, parameters.Select(p => Tuple.Create(p.Name, p.Value, _getDbType(p.Type))).ToArray());
        }
    }
}
