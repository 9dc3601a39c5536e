/*
 * Records a timeline environment's id, device display name and update time for diagnostics.
 */
using System;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimelineEnvironment
    {
        public string EnvironmentId { get; }

        public string DeviceDisplayName { get; }

        public DateTime UpdatedUtcTime { get; }

        private DiagnosticsReportTimelineEnvironment(TimelineEnvironment timelineEnvironment)
        {
            // When the environment itself is missing the id is null, while the display name and
            // time are still copied.
            EnvironmentId = timelineEnvironment.Environment?.EnvironmentId;
            DeviceDisplayName = timelineEnvironment.DeviceDisplayName;
            UpdatedUtcTime = timelineEnvironment.UpdatedUtcTime;
        }

        public static DiagnosticsReportTimelineEnvironment Create(TimelineEnvironment timelineEnvironment)
        {
            // Null input maps to null, so null elements of the source array stay null entries.
            if (timelineEnvironment != null)
                return new DiagnosticsReportTimelineEnvironment(timelineEnvironment);
            return null;
        }
    }
}
