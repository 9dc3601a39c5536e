using System;
using System.IO;
using System.Threading;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>
        /// Runs the action; an IOException (a file or folder briefly held elsewhere) is retried
        /// up to retryCount times after a pause between the two delays, and the last one is
        /// thrown.
        /// </summary>
        public static void PerformIOActionWithRetry(Action action, int retryCount = 3, int minDelayMilliseconds = 100, int maxDelayMilliseconds = 300)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < retryCount)
                {
                    Thread.Sleep(Random.Shared.Next(minDelayMilliseconds, maxDelayMilliseconds + 1));
                }
            }
        }
    }
}
