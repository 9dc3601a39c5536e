/*
 * Immutable snapshot of a TimelineReportUpdater: the derived IsValid, HasChanges and IsRealTime
 * flags together with the timeline, server subscription, report and any stored exception they were
 * computed from. Every property is set only by the constructor, so the updater replaces the whole
 * object rather than changing it.
 */
using System;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting
{
    public class TimelineReportUpdaterState
    {
        #region Properties

        public bool IsValid { get; private set; }

        public bool HasChanges { get; private set; }

        public bool IsRealTime { get; private set; }

        public Timeline Timeline { get; private set; }

        public TimelineSubscription Subscription { get; }

        /// <summary>
        /// Null when there is no subscription, just as ReportSubscriptionPosition is null when
        /// there is no report.
        /// </summary>
        public RandomSequence TimelineSubscriptionPosition => Subscription?.SubscriptionPosition;

        public Report Report { get; }

        public RandomSequence ReportSubscriptionPosition => Report?.SubscriptionPosition;

        public Exception Exception { get; private set; }

        #endregion

        #region Constructors

        public TimelineReportUpdaterState(bool isValid, bool hasChanges, bool isRealTime, Timeline timeline, TimelineSubscription subscription, Report report, Exception exception)
        {
            IsValid = isValid;
            HasChanges = hasChanges;
            IsRealTime = isRealTime;
            Timeline = timeline;
            Subscription = subscription;
            Report = report;
            Exception = exception;
        }

        #endregion
    }
}
