/*
 * A flat, settable form of a report for storage, with position and timestamp as strings. Its
 * helpers join a report name and a publish key into one slash-separated key and split it back.
 */
using System;

namespace Shared.Storage.Reporting
{
    public class ReportDto
    {
        public int ReportId { get; set; }
        public bool MarkedForDeletion { get; set; }
        public string SubscriptionKey { get; set; }
        public string ReportName { get; set; }
        public string TimelineKey { get; set; }
        public string TimelinePublishKey { get; set; }
        public string SubscriptionPosition { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Timestamp { get; set; }

        public static string GetComputedKey(string reportName, string timelinePublishKey)
        {
            return reportName + "/" + timelinePublishKey;
        }

        public static string GetReportNameFromComputedKey(string computedKey)
        {
            return GetValueFromComputedKey(computedKey, 0);
        }

        public static string GetTimelinePublishKeyFromComputedKey(string computedKey)
        {
            return GetValueFromComputedKey(computedKey, 1);
        }

        /// <summary>
        /// For example, GetComputedKey("Daily", "P1") gives "Daily/P1", which splits back to
        /// "Daily" at position 0 and "P1" at position 1.
        /// </summary>
        private static string GetValueFromComputedKey(string computedKey, int position)
        {
            var split = computedKey.Split('/');
            return split[position];
        }
    }
}
