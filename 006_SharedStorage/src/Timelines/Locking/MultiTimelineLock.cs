/*
 * Holds one lock covering several timelines together with the timelines loaded under it; disposing
 * releases the lock and leaves the timelines alone.
 */
using System;


namespace Shared.Storage.Timelines.Locking
{
    public class MultiTimelineLock : IDisposable
    {
        private readonly IDisposable _timelineLock;
        public Timeline[] Timelines { get; private set; }

        public MultiTimelineLock(IDisposable timelineLock, Timeline[] timelines)
        {
            Timelines = timelines;
            _timelineLock = timelineLock;
        }

        public void Dispose()
        {
            _timelineLock.Dispose();
        }
    }
}
