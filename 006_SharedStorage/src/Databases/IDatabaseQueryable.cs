/*
 * Declares SQL execution against an ISqlDatabase. It covers non-query and scalar calls with or
 * without parameters, and whole scripts. Rows are read either as a synchronous sequence of value
 * arrays or asynchronously in batches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    public interface IDatabaseQueryable
    {
        ISqlDatabase Database { get; }

        Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken);

        /// <summary>
        /// Rows reach onBatchReady as lists of object arrays grouped by batchSize, together with
        /// the token; the callback returns a Task.
        /// </summary>
        Task EnumerateValuesAsync(
            string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);

        IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters);

        Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        Task<object> ExecuteScalarAsync(string sql, CancellationToken cancellationToken);

        Task ExecuteScriptAsync(string script, CancellationToken cancellationToken);
    }
}
