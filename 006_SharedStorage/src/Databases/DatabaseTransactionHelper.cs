/*
 * Opens a connection and starts a transaction on it, and cleans up if a later step fails. If
 * starting the transaction or the cancellation check throws, the transaction (if one was created)
 * is disposed, and the connection is closed and released. Each cleanup step logs its own error so
 * the following steps still run, and the original exception is rethrown.
 */
namespace Shared.Storage.Databases
{
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.Database;
    using Finkit.ManicTime.Shared.Logging;
    using System;
    using System.Data.Common;
    using System.Threading;
    using System.Threading.Tasks;

    public static class DatabaseTransactionHelper
    {
        public static async Task<DbTransaction> StartTransactionAsync(
            Func<CancellationToken, Task<DbConnection>> openConnectionAsync,
            Action<DbConnection> releaseConnection,
            Func<DbConnection, DbTransaction> startTransaction,
            CancellationToken cancellationToken)
        {
            var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var transaction = startTransaction(connection);
                try
                {
                    // Checked only after the transaction exists, so a cancellation here still
                    // disposes the transaction and releases the connection.
                    cancellationToken.ThrowIfCancellationRequested();
                    return transaction;
                }
                catch
                {
                    ExecuteAndLogError(() => transaction.Dispose());
                    throw;
                }
            }
            catch
            {
                ExecuteAndLogError(() => connection.Close());
                ExecuteAndLogError(() => releaseConnection(connection));
                throw;
            }
        }

        private static void ExecuteAndLogError(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }
    }
}
