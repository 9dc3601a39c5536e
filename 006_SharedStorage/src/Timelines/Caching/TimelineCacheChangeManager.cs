/*
 * Keeps, per timeline key, an in-memory run of recent changes so readers asking for changes after
 * a position can be served from memory. Update(key, timeline) resets an entry when the timeline's
 * timestamp moves, and the saved-event Update stores freshly saved changes. GetChanges and
 * IsChangeCacheValid locate a reader's position in that run. RemoveUnsubscribedChanges drops
 * changes every subscription has already passed, using the ordered positions from the injected
 * delegate. CheckMaxCachedChangeCount caps the total across all keys. The class has no locking of
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines.Caching
{
    public class TimelineCacheChangeManager
    {
        private readonly int _maxCachedChangeCount;
        private readonly Func<string, RandomSequence[]> _getOrderedSubscriptionPositionsByTimelineKey;
        private readonly Dictionary<string, CachedChanges> _changesByTimelineKey = new Dictionary<string, CachedChanges>();

        public TimelineCacheChangeManager(int maxCachedChangeCount, Func<string, RandomSequence[]> getOrderedSubscriptionPositionsByTimelineKey)
        {
            _maxCachedChangeCount = maxCachedChangeCount;
            _getOrderedSubscriptionPositionsByTimelineKey = getOrderedSubscriptionPositionsByTimelineKey;
        }

        public void Update(string timelineKey, Timeline timeline)
        {
            var changes = _changesByTimelineKey.GetValueOrDefault(timelineKey);

            if (timeline == null && changes != null)
            {
                _changesByTimelineKey.Remove(timelineKey);
                return;
            }

            if (timeline != null)
            {
                // A different timestamp means the cached run no longer follows from a known point,
                // so the entry is replaced by one with no changes. Equal timestamps keep the
                // existing changes.
                if (changes == null || !Equals(timeline.Timestamp, changes.Timeline.Timestamp))
                {
                    _changesByTimelineKey[timelineKey] = CachedChanges.CreateWithoutChanges(timeline);
                }
            }
        }

        /// <summary>
        /// The lookup relies on Changes being ordered by ascending sequence. Example: cached
        /// sequences 5, 6, 7 and afterChange at 6 give index 1, so only change 7 is returned. With
        /// afterChange at 4, the first remaining change is 5, which is not equal, so an empty array
        /// comes back. An empty result cannot tell "nothing newer" from "position not cached";
        /// IsChangeCacheValid makes that distinction.
        /// </summary>
        public Change[] GetChanges(string timelineKey, RandomSequence afterChange, int maxChangeCount)
        {
            if (!_changesByTimelineKey.TryGetValue(timelineKey, out var changes))
                return new Change[0];

            // return a list of changes if change cache and request starting position are equal
            if (Equals(changes.ChangesContinueFrom, afterChange))
            {
                return changes.Changes.Take(maxChangeCount).ToArray();
            }

            if (afterChange != null)
            {
                var changeIndex = changes.Changes.Select((c, i) => new { Change = c, Index = i })
                    .SkipWhile(x => x.Change.ChangeId.Sequence < afterChange.Sequence)
                    .Select(x => (int?) x.Index).FirstOrDefault();

                if (changeIndex.HasValue && Equals(changes.Changes[changeIndex.Value].ChangeId, afterChange))
                {
                    // start position is found inside chache
                    // return all changes after start position
                    return changes.Changes.Skip(changeIndex.Value + 1).Take(maxChangeCount).ToArray();
                }
            }

            // start position is not found inside cache
            return new Change[0];
        }

        /// <summary>
        /// Uses the same position tests as GetChanges but returns whether the cache can answer,
        /// including when the answer would be empty.
        /// </summary>
        public bool IsChangeCacheValid(string timelineKey, RandomSequence afterChange)
        {
            if (!_changesByTimelineKey.TryGetValue(timelineKey, out var changes))
                return false;

            if (Equals(changes.ChangesContinueFrom, afterChange))
            {
                return true;
            }

            if (afterChange == null)
            {
                return false;
            }

            var changeIndex = changes.Changes.SkipWhile(c => c.ChangeId.Sequence < afterChange.Sequence)
                .Take(1).Any(c => Equals(c.ChangeId, afterChange));

            return changeIndex;
        }

        public void RemoveUnsubscribedChanges(string timelineKey)
        {
            if (!_changesByTimelineKey.TryGetValue(timelineKey, out var changes)
            || !changes.Changes.Any())
                return;

            var subscriptionPositions = _getOrderedSubscriptionPositionsByTimelineKey(timelineKey);

            // With no subscriptions nothing needs the cached changes, so they are cleared while
            // the entry and its timeline stay.
            if (!subscriptionPositions.Any())
            {
                changes.ClearChanges();
                return;
            }

            // A null position sorts first. If it is present and the run starts at the timeline's
            // first change, every cached change is kept.
            if (subscriptionPositions.First() == null
            && Equals(changes.Changes.First().ChangeId, changes.Timeline.GetFirstChangeId()))
            {
                return;
            }

            var startIndex = 0;

            // Positions arrive in ascending order, so startIndex only moves forward. The first
            // position that exactly matches a cached change trims through it. Example: changes 5,
            // 6, 7 and positions 6, 9 remove two changes and keep 7. A position with no exact
            // match moves on to the next one.
            foreach (var subscriptionPosition in subscriptionPositions.Where(sp => sp != null))
            {
                while (startIndex < changes.Changes.Count && subscriptionPosition.Sequence > changes.Changes[startIndex].ChangeId.Sequence)
                {
                    startIndex++;
                }

                if (startIndex == changes.Changes.Count)
                {
                    changes.ClearChanges();
                    return;
                }

                if (Equals(subscriptionPosition, changes.Changes[startIndex].ChangeId))
                {
                    changes.RemoveChangesFromBeginning(startIndex + 1);
                    return;
                }
            }
        }

        public void CheckMaxCachedChangeCount()
        {
            // Each pass clears the entry holding the most changes. Example: with a limit of 100
            // and entries of 80 and 40, the 80-change entry is cleared, leaving 40.
            while (_changesByTimelineKey.Values.Sum(c => c.Changes.Count) > _maxCachedChangeCount)
            {
                // remove changes from worst cache entry
                _changesByTimelineKey.OrderByDescending(kv => kv.Value.Changes.Count).First().Value.ClearChanges();
            }
        }

        /// <summary>
        /// A save with no resulting timeline clears an existing entry's changes. Otherwise the
        /// entry is replaced with the saved changes and their continue-from position. Trimming and
        /// the size cap run only when changes remain.
        /// </summary>
        public void Update(TimelineSavedEvent value)
        {
            if (_changesByTimelineKey.TryGetValue(value.TimelineKey, out var changes) && value.TimelineAfterSave == null)
            {
                changes.ClearChanges();
            }
            else if (value.TimelineAfterSave != null)
            {
                changes = CachedChanges.CreateWithChanges(value.TimelineAfterSave, value.NewChanges,
                    value.NewChangesContinueFrom);
                _changesByTimelineKey[value.TimelineKey] = changes;
            }

            if (changes != null && changes.Changes.Any())
            {
                RemoveUnsubscribedChanges(value.TimelineKey);
                CheckMaxCachedChangeCount();
            }
        }
    }
}
