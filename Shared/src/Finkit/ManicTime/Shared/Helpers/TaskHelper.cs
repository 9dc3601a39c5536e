using System;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class TaskHelper
    {
        /// <summary>
        /// Runs the task, and again up to retryCount times after the delay while it fails with
        /// TException. When the last try fails too, the exception is thrown if throwOnLastFailure,
        /// else the default value is returned. Other exceptions are thrown at once.
        /// </summary>
        public static async Task<T> PerformTaskWithRetryAsync<T, TException>(Func<Task<T>> task, int retryCount, TimeSpan delay,
            bool throwOnLastFailure, CancellationToken cancellationToken) where TException : Exception
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return await task().ConfigureAwait(false);
                }
                catch (TException) when (attempt < retryCount)
                {
                }
                catch (TException) when (!throwOnLastFailure)
                {
                    return default(T);
                }
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
