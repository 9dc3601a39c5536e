using System.Reactive.Concurrency;

namespace Finkit.ManicTime.Shared
{
    public static class Schedulers
    {
        /// <summary>
        /// The same shared task-pool scheduler on every call.
        /// </summary>
        public static IScheduler TaskPool => TaskPoolScheduler.Default;
    }
}
