using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Finkit.ManicTime.Shared.Profiling
{
    /// <summary>
    /// Times named tasks. Tasks nest within the current flow; a new task starts a fresh nesting.
    /// Nothing is written unless the PROFILE environment variable is set; then tasks that took
    /// longer than its number of milliseconds go to the application log.
    /// </summary>
    public static class Profiler
    {
        /// <summary>
        /// Read once per process. Unset or non-numeric turns logging off; "0" logs every task.
        /// </summary>
        private static readonly int? ThresholdMs = int.TryParse(Environment.GetEnvironmentVariable("PROFILE"), out var ms) ? ms : (int?)null;
        /// <summary>
        /// AsyncLocal follows the async flow, so separate flows don't nest in each other. A value
        /// set inside an awaited method doesn't flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<ProfilerTask> CurrentTask = new AsyncLocal<ProfilerTask>();

        public static IDisposable Task(string name)
        {
            return Start(name, CurrentTask.Value);
        }

        public static IDisposable Task(string name, object argument)
        {
            // The argument's ToString is appended to the name.
            return Start(name + " " + argument, CurrentTask.Value);
        }

        public static IDisposable NewTask(string name)
        {
            // A null parent: the task is not nested under the current one.
            return Start(name, null);
        }

        public static void ClearTask()
        {
            CurrentTask.Value = null;
        }

        public static void Info(string name, object value)
        {
            // Dropped when no task is current.
            CurrentTask.Value?.Info.Add(name + "=" + value);
        }

        private static IDisposable Start(string name, ProfilerTask parent)
        {
            var task = new ProfilerTask(name, parent);
            CurrentTask.Value = task;
            return task;
        }

        private sealed class ProfilerTask : IDisposable
        {
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private readonly string _name;
            private readonly ProfilerTask _parent;
            public readonly List<string> Info = new List<string>();

            public ProfilerTask(string name, ProfilerTask parent)
            {
                // The full path, for example "Load / Parse".
                _name = parent == null ? name : parent._name + " / " + name;
                _parent = parent;
            }

            public void Dispose()
            {
                _stopwatch.Stop();
                // Restores the parent, so tasks must be disposed innermost first or the current
                // task ends up wrong.
                CurrentTask.Value = _parent;
                // Logs at the threshold as well as above it.
                if (ThresholdMs != null && _stopwatch.ElapsedMilliseconds >= ThresholdMs)
                    Logging.ApplicationLog.WriteInfo($"{_name}: {_stopwatch.ElapsedMilliseconds} ms {string.Join(" ", Info)}");
            }
        }
    }
}
