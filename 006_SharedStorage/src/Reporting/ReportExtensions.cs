/*
 * Decides whether a report's saved state fits a given timeline subscription.
 */
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting
{
    public static class ReportExtensions
    {
        public static bool IsValidForTimelineSubscription
            (this Report reportSubscription, TimelineSubscription timelineSubscription)
        {
            // With no subscription, only a null report matches; with no report, only a
            // subscription that has no position yet matches.
            if (timelineSubscription == null) { return reportSubscription == null; }
            if (reportSubscription == null) { return timelineSubscription.SubscriptionPosition == null; }

            if (reportSubscription.SubscriptionKey != timelineSubscription.SubscriptionKey ||
                reportSubscription.TimelineKey != timelineSubscription.TimelineKey ||
                reportSubscription.TimelinePublishKey != timelineSubscription.TimelinePublishKey)
            {
                return false;
            }

            // A report whose keys match but which has no position yet is always valid.
            if (reportSubscription.SubscriptionPosition == null) { return true; }

            // Otherwise the report must be at or past the subscription: the positions are equal,
            // the report's Sequence is larger, or the subscription has no position. Example:
            // report Sequence 5 against subscription Sequence 3 is valid; 3 against 5 is not.
            return timelineSubscription.SubscriptionPosition == null
                   || reportSubscription.SubscriptionPosition.Equals(timelineSubscription.SubscriptionPosition)
                   || reportSubscription.SubscriptionPosition.Sequence > timelineSubscription.SubscriptionPosition.Sequence;
        }
    }
}
