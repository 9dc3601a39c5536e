/*
 * Holds an immutable record of a report's progress on a timeline subscription: the subscription,
 * timeline and publish keys, the position reached, and a timestamp. CreateNew starts one from a
 * TimelineSubscription with no position or timestamp. UpdateSubscriptionPosition and
 * SetNextTimestamp each return a fresh copy with one value changed and leave the original as it
 * was. UpdatedUtcTime is set only by CreateNew and carried over unchanged by both copy methods.
 */
using System;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting
{
    public class Report
    {
        public string SubscriptionKey { get; }
        public string ReportName { get; }
        public string TimelineKey { get; }
        public string TimelinePublishKey { get; }
        public RandomSequence SubscriptionPosition { get; }
        public DateTime UpdatedUtcTime { get; }
        public RandomSequence Timestamp { get; }

        public Report(string subscriptionKey
            , string reportName
            , string timelineKey
            , string timelinePublishKey
            , RandomSequence subscriptionPosition
            , DateTime updatedUtcTime
            , RandomSequence timestamp)
        {
            SubscriptionKey = subscriptionKey;
            ReportName = reportName;
            TimelineKey = timelineKey;
            TimelinePublishKey = timelinePublishKey;
            SubscriptionPosition = subscriptionPosition;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Position and timestamp start as null; SetNextTimestamp treats a null Timestamp as the
        /// point to create the first sequence.
        /// </summary>
        public static Report CreateNew(string reportName, TimelineSubscription subscription)
        {
            return new Report
                (subscription.SubscriptionKey
                    , reportName
                    , subscription.TimelineKey
                    , subscription.TimelinePublishKey
                    , null
                    , DateTime.UtcNow
                    , null
                );
        }

        public Report UpdateSubscriptionPosition(RandomSequence newSubscriptionPosition)
        {
            // A null position is refused, so this method cannot clear a report's position back to
            // null.
            if (newSubscriptionPosition == null) { throw new ArgumentNullException(); }

            return new Report
                (SubscriptionKey
                    , ReportName
                    , TimelineKey
                    , TimelinePublishKey
                    , newSubscriptionPosition
                    , UpdatedUtcTime
                    , Timestamp);
        }

        /// <summary>
        /// Each call moves the timestamp forward: from null it creates a new RandomSequence, and
        /// after that it takes Timestamp.Next(). ReportCache uses this value as the version of a
        /// cached report.
        /// </summary>
        public Report SetNextTimestamp()
        {
            return new Report
                (SubscriptionKey
                    , ReportName
                    , TimelineKey
                    , TimelinePublishKey
                    , SubscriptionPosition
                    , UpdatedUtcTime
                    , Timestamp == null ? RandomSequence.CreateNew() : Timestamp.Next());
        }
    }
}
