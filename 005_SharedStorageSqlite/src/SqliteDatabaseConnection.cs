/*
 * Runs SQL on a single connection outside any transaction. Commands are built by the base class's
 * CreateCommand with the SQLite type map, and each command is disposed when its call ends. A
 * cancellable token is wrapped in a linked CancellationTokenSource created for that one call,
 * while an uncancellable token is passed through unchanged. The release callback given at
 * construction is handed to the base class.
 */
using Finkit.ManicTime.Shared.Database;
using Shared.Storage.Databases;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Sqlite
{
    public class SqliteDatabaseConnection : DatabaseConnection
    {
        public SqliteDatabaseConnection(SqliteDatabase database, DbConnection connection, Action<DbConnection> releaseConnection)
            : base(database, connection, DbTypeMap.GetDbType, releaseConnection)
        {
        }

        /// <summary>
        /// Returns the ADO.NET affected-row count for the statement.
        /// </summary>
        public override async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
                return await command.ExecuteNonQueryAsync(cancellationTokenSource?.Token ?? cancellationToken)
                                    .ConfigureAwait(false);
        }

        /// <summary>
        /// The command and token source stay alive until the whole enumeration finishes, including
        /// every onBatchReady call, because disposal happens only after the await.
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

        public override async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
                return await command.ExecuteScalarAsync(cancellationTokenSource?.Token ?? cancellationToken)
                                    .ConfigureAwait(false);
        }

        /// <summary>
        /// The script runs directly on Connection with no command built here, so it takes no
        /// parameters.
        /// </summary>
        public override async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
        {
            using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
                await Connection.ExecuteScriptAsync(script, cancellationTokenSource?.Token ?? cancellationToken)
                                .ConfigureAwait(false);
        }

        /// <summary>
        /// CancellationToken.None or default gives null; callers then fall back to the original
        /// token through ??, and using on null is legal in C#.
        /// </summary>
        static CancellationTokenSource CreateCancellationTokenSourceIfNeeded(CancellationToken cancellationToken)
        {
            return cancellationToken.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                : null;
        }
    }
}
