using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on unobserved; a failure is logged.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => ApplicationLog.WriteError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
