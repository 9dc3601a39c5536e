/*
 * Extends IDatabaseQueryable with disposable transaction control: synchronous commit and rollback,
 * actions queued for after commit, bulk row insert and multi-query execution.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    public interface IDatabaseTransaction : IDatabaseQueryable, IDisposable
    {
        void ExecuteAfterCommit(Action action);

        void Commit();

        void Rollback();

        Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);

        Task<int> ExecuteNonQueryAsync(IEnumerable<DbQuery> queries, CancellationToken cancellationToken);
    }
}
