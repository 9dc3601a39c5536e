/*
 * Declares async access to one SQL database: opening connections, starting transactions, and
 * taking a disposable long-running-query lock within a timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabase
    {
        Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken);
        Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);
        Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
    }
}
