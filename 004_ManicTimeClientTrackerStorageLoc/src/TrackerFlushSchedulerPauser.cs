using System;
using System.Reactive.Disposables;
using System.Threading;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// Holds off the scheduled flushes while any pause that was taken is not yet disposed.
    /// </summary>
    public class TrackerFlushSchedulerPauser
    {
        private int _pauseCount;

        public bool IsPaused => Volatile.Read(ref _pauseCount) > 0;

        public IDisposable Pause()
        {
            Interlocked.Increment(ref _pauseCount);
            return Disposable.Create(() => Interlocked.Decrement(ref _pauseCount));
        }
    }
}
