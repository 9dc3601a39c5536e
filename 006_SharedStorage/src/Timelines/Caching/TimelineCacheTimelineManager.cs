/*
 * Holds the latest known Timeline per key in a concurrent dictionary, plus a Timelines array kept
 * in step with it. A stopwatch marks the last full list refresh. A new timeline replaces the
 * cached one only when it has a different publish key or a higher sequence. IsLatestVersionKnown
 * compares the cache before a fetch, the fetched value and the cache now. A failed check makes the
 * single-key path throw LatestVersionNotKnownException, while UpdateList skips that key instead.
 * Accepted changes are reported as TimelineCacheUpdated records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Timelines.Caching
{
    public class TimelineCacheTimelineManager
    {
        private readonly ConcurrentDictionary<string, Timeline> _timelineByTimelineKey = new ConcurrentDictionary<string, Timeline>();
        /// <summary>
        /// Stays null until SetTimelineListUpdated is first called, so the list counts as stale
        /// before then.
        /// </summary>
        private Stopwatch _timeSinceLastFullUpdate;

        /// <summary>
        /// Reassigned to a new array on each change, so a caller holding the previous array keeps
        /// an unchanged snapshot.
        /// </summary>
        public Timeline[] Timelines { get; private set; }

        public TimelineCacheTimelineManager()
        {
            Timelines = new Timeline[0];
        }

        public bool IsTimelineListStale(TimeSpan maxAge)
        {
            return _timeSinceLastFullUpdate == null || _timeSinceLastFullUpdate.Elapsed >= maxAge;
        }

        public Timeline Get(string timelineKey)
        {
            return _timelineByTimelineKey.GetValueOrDefault(timelineKey);
        }

        /// <summary>
        /// Example: a cached timeline at sequence 10 is not replaced by sequence 8 from the same
        /// publish key, but a different publish key replaces it regardless of sequence.
        /// </summary>
        private bool ShouldUpdateCache(Timeline cachedTimeline, Timeline timeline)
        {
            // update cache if timelines are different and if
            // existing timeline is null or
            // publish keys are same and timeline is newer
            return !Equals(timeline?.Timestamp, cachedTimeline?.Timestamp) &&
                   (timeline == null || cachedTimeline == null ||
                    timeline.PublishKey != cachedTimeline.PublishKey ||
                    timeline.Timestamp.Sequence > cachedTimeline.Timestamp.Sequence);
        }

        public TimelineCacheUpdated Update(string timelineKey, Timeline cachedTimelineBefore, Timeline timeline)
        {
            return Update(timelineKey, cachedTimelineBefore, timeline, Get(timelineKey));
        }

        /// <summary>
        /// As an iterator, the body runs only when enumerated, and the stopwatch resets only after
        /// full enumeration. A key cached before and after but absent from the fetched list gets a
        /// null timeline and is removed. ToDictionary throws on duplicate keys in any input.
        /// </summary>
        public IEnumerable<TimelineCacheUpdated> UpdateList(Timeline[] cachedTimelinesBefore, Timeline[] timelines)
        {
            var beforeByTimelineKey = cachedTimelinesBefore.ToDictionary(t => t.TimelineKey);
            var timelineByTimelineKey = timelines.ToDictionary(t => t.TimelineKey);
            var afterByTimelineKey = Timelines.ToDictionary(t => t.TimelineKey);

            var updates = beforeByTimelineKey.Keys.Union(timelineByTimelineKey.Keys).Union(afterByTimelineKey.Keys)
                .Select(timelineKey => new
                {
                    TimelineKey = timelineKey,
                    Before = beforeByTimelineKey.GetValueOrDefault(timelineKey),
                    Timeline = timelineByTimelineKey.GetValueOrDefault(timelineKey),
                    After = afterByTimelineKey.GetValueOrDefault(timelineKey)
                })
                .Where(x => IsLatestVersionKnown(x.Before, x.Timeline, x.After))
                .Select(x => Update(x.TimelineKey, x.Before, x.Timeline, x.After))
                .Where(updated => updated != null);

            foreach (var updated in updates)
            {
                yield return updated;
            }

            SetTimelineListUpdated();
        }

        /// <summary>
        /// Returns true only when the cache changed. A null timeline removes the key, and removing
        /// an absent key returns false.
        /// </summary>
        public bool Update(string timelineKey, Timeline timeline)
        {
            if (timeline == null)
            {
                if (_timelineByTimelineKey.TryRemove(timelineKey, out timeline))
                {
                    Timelines = Timelines.Where(t => t.TimelineKey != timelineKey).ToArray();
                    return true;
                }
            }
            else
            {
                var cachedTimelineBefore = Get(timelineKey);

                if (ShouldUpdateCache(cachedTimelineBefore, timeline))
                {
                    _timelineByTimelineKey[timelineKey] = timeline;
                    Timelines = cachedTimelineBefore == null
                        ? Timelines.AppendItem(timeline).ToArray()
                        : Timelines.Select(t => t.TimelineKey == timelineKey ? timeline : t).ToArray();
                    return true;
                }
            }

            return false;
        }

        public void SetTimelineListUpdated()
        {
            _timeSinceLastFullUpdate = Stopwatch.StartNew();
        }

        /// <summary>
        /// Treats the cache value read just before the call as the "after" state. The public Update
        /// then re-reads the cache and re-applies the same newer-or-other-publisher test before
        /// writing.
        /// </summary>
        private TimelineCacheUpdated Update(string timelineKey, Timeline cachedTimelineBefore, Timeline timeline, Timeline cachedTimelineAfter)
        {
            if (!IsLatestVersionKnown(cachedTimelineBefore, timeline, cachedTimelineAfter))
            {
                throw new LatestVersionNotKnownException($"Latest version not known for timeline '{timelineKey}'.");
            }

            // A different publish key or a strictly newer sequence replaces the cached timeline; a
            // null on either side always counts as a change.
            if (!Equals(timeline?.Timestamp, cachedTimelineAfter?.Timestamp))
            {
                // only update cache if this timeline is newer than cache or from another publisher.
                if (timeline == null || cachedTimelineAfter == null || timeline.PublishKey != cachedTimelineAfter.PublishKey || timeline.Timestamp.Sequence > cachedTimelineAfter.Timestamp.Sequence)
                {
                    Update(timelineKey, timeline);

                    return new TimelineCacheUpdated(timelineKey, timeline);
                }
            }

            return null;
        }

        /// <summary>
        /// Example: the cache was at sequence 5 before the fetch and is at 7 now from publish key
        /// A. A fetched timeline at 6 from publish key B is then unknown, since the cache moved,
        /// differs from the fetched value and has another publisher.
        /// </summary>
        private bool IsLatestVersionKnown(Timeline cachedTimelineBefore, Timeline timeline, Timeline cachedTimelineAfter)
        {
            // first checks if cache was chanced during update, 
            // second cheeks if timeline was retuned from publish server instead of from cache.
            return Equals(cachedTimelineBefore?.Timestamp, cachedTimelineAfter?.Timestamp) ||
                   Equals(timeline?.Timestamp, cachedTimelineAfter?.Timestamp) ||
                   (timeline != null && cachedTimelineAfter != null && timeline.PublishKey == cachedTimelineAfter.PublishKey);
        }
    }

    /// <summary>
    /// Reports one changed cache key. A null Timeline means the key was removed.
    /// </summary>
    public class TimelineCacheUpdated
    {
        public string TimelineKey { get; }
        public Timeline Timeline { get; }

        public TimelineCacheUpdated(string timelineKey, Timeline timeline)
        {
            TimelineKey = timelineKey;
            Timeline = timeline;
        }
    }
}
