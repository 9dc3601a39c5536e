/*
 * Flattens a Report into its subscription key, report name, timeline keys, formatted subscription
 * position and update time.
 */
using System;
using Shared.Storage.Reporting;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportReport
    {
        public string SubscriptionKey { get; }

        public string ReportName { get; }

        public string TimelineKey { get; }

        public string TimelinePublishKey { get; }

        public string SubscriptionPosition { get; }

        public DateTime UpdatedUtcTime { get; }

        private DiagnosticsReportReport(Report report)
        {
            SubscriptionKey = report.SubscriptionKey;
            ReportName = report.ReportName;
            TimelineKey = report.TimelineKey;
            TimelinePublishKey = report.TimelinePublishKey;
            // A null subscription position stays null rather than being formatted.
            SubscriptionPosition = report.SubscriptionPosition?.Format();
            UpdatedUtcTime = report.UpdatedUtcTime;
        }

        public static DiagnosticsReportReport Create(Report report)
        {
            // Null input gives null, so a null element in the reports array stays a null entry.
            if (report != null)
                return new DiagnosticsReportReport(report);
            return null;
        }
    }
}
