/*
 * Holds the lock on one timeline together with the timeline loaded under it; disposing releases
 * only that lock.
 */
using System;


namespace Shared.Storage.Timelines.Locking
{
    public class SingleTimelineLock : IDisposable
    {
        private readonly IDisposable _timelineLock;
        public Timeline Timeline { get; private set; }

        public SingleTimelineLock(IDisposable timelineLock, Timeline timeline)
        {
            Timeline = timeline;
            _timelineLock = timelineLock;
        }

        public void Dispose()
        {
            _timelineLock.Dispose();
        }
    }
}
