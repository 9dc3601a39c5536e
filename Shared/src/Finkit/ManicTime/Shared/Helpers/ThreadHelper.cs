using System;
using System.Threading;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        /// <summary>
        /// Runs the action on a pool thread.
        /// </summary>
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ => action());
        }
    }
}
