/*
 * Tracks change subscriptions by Guid, recording each one's timeline key and last read position in
 * two dictionaries that CreateChangeSubscription and DeleteChangeSubscription keep in step.
 * GetOrderedSubscriptionPositions returns positions distinct and ascending with nulls first, which
 * is the order RemoveUnsubscribedChanges walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Timelines.Caching
{
    public class TimelineCacheSubscriptionManager
    {
        private readonly Dictionary<Guid, string> _timelineKeyBySubscription = new Dictionary<Guid, string>();
        private readonly Dictionary<Guid, RandomSequence> _positionBySubscription = new Dictionary<Guid, RandomSequence>();

        public Guid CreateChangeSubscription(string timelineKey, RandomSequence position)
        {
            var subscription = Guid.NewGuid();
            _timelineKeyBySubscription[subscription] = timelineKey;
            _positionBySubscription[subscription] = position;

            return subscription;
        }

        public void UpdateChangeSubscription(Guid subscription, RandomSequence position)
        {
            _positionBySubscription[subscription] = position;
        }


        /// <summary>
        /// An unknown Guid is ignored. A known one is removed from both dictionaries.
        /// </summary>
        public void DeleteChangeSubscription(Guid subscription)
        {
            if (_timelineKeyBySubscription.TryGetValue(subscription, out _))
            {
                _timelineKeyBySubscription.Remove(subscription);
                _positionBySubscription.Remove(subscription);
            }
        }

        /// <summary>
        /// Returns null for an unknown subscription.
        /// </summary>
        public string GetTimelineKey(Guid subscription)
        {
            return _timelineKeyBySubscription.GetValueOrDefault(subscription);
        }

        /// <summary>
        /// Distinct collapses subscriptions at the same position. Ordering on the nullable Sequence
        /// puts null positions first.
        /// </summary>
        public RandomSequence[] GetOrderedSubscriptionPositions(string timelineKey)
        {
            return _timelineKeyBySubscription
                .Where(kv => kv.Value == timelineKey)
                .Select(kv => _positionBySubscription[kv.Key])
                .Distinct()
                .OrderBy(s => s?.Sequence)
                .ToArray();
        }
    }
}
