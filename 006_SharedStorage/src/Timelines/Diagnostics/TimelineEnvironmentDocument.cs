/*
 * Mutable storage shape of a TimelineEnvironment, with conversions in both directions; the
 * timestamp is held as its formatted string for the document database. Both conversions turn null
 * into null.
 */
using System;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Databases.Sql.Timelines;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentDocument
    {
        public string DeviceDisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Timestamp { get; set; }
        public SystemEnvironment Environment { get; set; }
        
        public static TimelineEnvironmentDocument CreateFrom(TimelineEnvironment timelineEnvironment)
        {
            if (timelineEnvironment == null)
            {
                return null;
            }

            return new TimelineEnvironmentDocument
            {
                DeviceDisplayName = timelineEnvironment.DeviceDisplayName,
                UpdatedUtcTime = timelineEnvironment.UpdatedUtcTime,
                Timestamp = timelineEnvironment.Timestamp?.Format(),
                Environment = timelineEnvironment.Environment
            };
        }
    }

    public static class TimelineEnvironmentDocumentExtensions
    {
        public static TimelineEnvironment CreateTimelineEnvironment(this TimelineEnvironmentDocument document)
        {
            if (document == null)
            {
                return null;
            }
            
            // The timestamp string is parsed back into a RandomSequence, and the
            // TimelineEnvironment constructor throws if the document lacks an environment or
            // environment id.
            return new TimelineEnvironment(document.Environment, document.DeviceDisplayName, document.UpdatedUtcTime, 
                RandomSequence.Parse(document.Timestamp));
        }
    }
}
