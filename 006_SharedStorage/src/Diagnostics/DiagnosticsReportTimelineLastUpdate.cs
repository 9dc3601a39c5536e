/*
 * Pairs a timeline's last update time with its environment, both copied from a TimelineLastUpdate.
 */
using System;
using Shared.Storage.Timelines;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimelineLastUpdate
    {
        public DateTime UpdatedUtcTime { get; }

        public DiagnosticsReportEnvironment Environment { get; }

        private DiagnosticsReportTimelineLastUpdate(TimelineLastUpdate timelineLastUpdate)
        {
            UpdatedUtcTime = timelineLastUpdate.UpdatedUtcTime;
            // A null environment stays null rather than throwing.
            Environment = DiagnosticsReportEnvironment.Create(timelineLastUpdate.Environment);
        }

        public static DiagnosticsReportTimelineLastUpdate Create(TimelineLastUpdate timelineLastUpdate)
        {
            // Null input gives the timeline record a null LastUpdate.
            if (timelineLastUpdate != null)
                return new DiagnosticsReportTimelineLastUpdate(timelineLastUpdate);
            return null;
        }
    }
}
