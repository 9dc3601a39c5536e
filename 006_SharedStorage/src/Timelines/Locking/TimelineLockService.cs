/*
 * Guards timeline updates by key. A LockService owned by this class takes the locks, and the
 * LockAndGet methods then load the locked timelines through the timeline service. Lock and
 * timelines are handed back together as one disposable. If loading fails, including when a
 * timeline does not exist, the lock is released before the exception propagates, so a failed call
 * leaves nothing locked. Disposing the service disposes its LockService.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;


namespace Shared.Storage.Timelines.Locking
{
    public class TimelineLockService : IDisposable
    {
        private readonly ITimelineService _timelineService;
        private readonly LockService _lockService;

        public TimelineLockService(ITimelineService timelineService)
        {
            _timelineService = timelineService;
            _lockService = new LockService();
        }

        /// <summary>
        /// Locks first, then reads, so the returned timeline cannot be changed through this service
        /// by another caller while the lock is held.
        /// </summary>
        public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan lockTimeout, CancellationToken cancellationToken)
        {
            var timelineLock = await LockTimelineForUpdateAsync(timelineKey, lockTimeout, cancellationToken).ConfigureAwait(false);
            try
            {
                var timeline = await GetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                return new SingleTimelineLock(timelineLock, timeline);
            }
            catch (Exception)
            {
                timelineLock.Dispose();
                throw;
            }
        }

        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan lockTimeout, CancellationToken cancellationToken)
        {
            var timelineLock = await LockTimelinesForUpdateAsync(timelineKeys, lockTimeout, cancellationToken).ConfigureAwait(false);
            try
            {
                // Timelines are loaded one after another, each at the same index as its key; the
                // first missing key aborts the whole call and frees the lock.
                var timelines = new Timeline[timelineKeys.Length];
                for (int i = 0; i < timelineKeys.Length; i++)
                {
                    timelines[i] = await GetTimelineForUpdateAsync(timelineKeys[i], cancellationToken).ConfigureAwait(false);
                }
                return new MultiTimelineLock(timelineLock, timelines);
            }
            catch (Exception)
            {
                timelineLock.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the bare lock handle without loading anything; the caller must dispose it to
        /// release the keys.
        /// </summary>
        public Task<IDisposable> LockTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return _lockService.LockManyAsync(timelineKeys, timeout, cancellationToken);
        }

        public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return _lockService.LockSingleAsync(timelineKey, timeout, cancellationToken);
        }

        public bool IsTimelineLocked(string timelineKey)
        {
            return _lockService.IsLocked(timelineKey);
        }

        public void Dispose()
        {
            _lockService.Dispose();
        }

        private async Task<Timeline> GetTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline == null)
            {
                // Turns a null from the timeline service into an exception, so callers never
                // receive a lock around a missing timeline.
                throw new TimelineNotFoundException(timelineKey);
            }
            return timeline;
        }
    }
}
