using System;
using Finkit.ManicTime.Shared.Profiling;

namespace Finkit.ManicTime.Common
{
    /// <summary>
    /// Named trace scopes; each is a profiler task, timed until it is disposed.
    /// </summary>
    public static class Trace
    {
        public static IDisposable Scope(string name)
        {
            return Profiler.Task(name);
        }
    }
}
