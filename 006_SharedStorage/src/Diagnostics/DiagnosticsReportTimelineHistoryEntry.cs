/*
 * Flattens a timeline history entry into its id, timeline keys, event type and details,
 * environment and creation time.
 */
using System;
using System.Dynamic;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimelineHistoryEntry
    {
        public int TimelineHistoryEntryId { get; }

        public string TimelineKey { get; }

        public string TimelinePublishKey { get; }

        public string EventType { get; }

        public ExpandoObject EventDetails { get; }

        public DiagnosticsReportEnvironment Environment { get; }

        public DateTime CreatedUtcTime { get; }

        private DiagnosticsReportTimelineHistoryEntry(TimelineHistoryEntry timelineHistoryEntry)
        {
            TimelineHistoryEntryId = timelineHistoryEntry.TimelineHistoryEntryId;
            TimelineKey = timelineHistoryEntry.TimelineKey;
            TimelinePublishKey = timelineHistoryEntry.TimelinePublishKey;
            EventType = timelineHistoryEntry.EventType;
            // EventDetails is assigned by reference, so this record and the source entry share one
            // ExpandoObject and a change to either shows in both.
            EventDetails = timelineHistoryEntry.EventDetails;
            // A missing environment becomes a null Environment through
            // DiagnosticsReportEnvironment.Create.
            Environment = DiagnosticsReportEnvironment.Create(timelineHistoryEntry.Environment);
            CreatedUtcTime = timelineHistoryEntry.CreatedUtcTime;
        }

        public static DiagnosticsReportTimelineHistoryEntry Create(TimelineHistoryEntry timelineHistoryEntry)
        {
            // Null input maps to null, keeping null elements of the history array as null entries.
            if (timelineHistoryEntry != null)
                return new DiagnosticsReportTimelineHistoryEntry(timelineHistoryEntry);
            return null;
        }
    }
}
