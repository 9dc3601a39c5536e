/*
 * Flattens a Timeline into a diagnostics record, mapping its change logs and last update through
 * their own Create factories so that missing parts become nulls.
 */
using System;
using System.Linq;
using Shared.Storage.Timelines;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimeline
    {
        public string TimelineKey { get; }

        public string PublishKey { get; }

        public string EnvironmentId { get; }

        public int OwnerId { get; }

        public string Name { get; }

        public string SchemaName { get; }

        public DiagnosticsReportChangeLog PublicChangeLog { get; }

        public DiagnosticsReportChangeLog PrivateChangeLog { get; }

        public DiagnosticsReportChangeLog[] UndoChangeLogs { get; }

        public string UpdateProtocol { get; }

        public DiagnosticsReportTimelineLastUpdate LastUpdate { get; }

        private DiagnosticsReportTimeline(Timeline timeline)
        {
            TimelineKey = timeline.TimelineKey;
            PublishKey = timeline.PublishKey;
            EnvironmentId = timeline.EnvironmentId;
            OwnerId = timeline.OwnerId;
            Name = timeline.Name;
            // Schema and its Type are dereferenced directly, so every timeline passed in must have
            // a schema.
            SchemaName = timeline.Schema.Type.Name;
            PublicChangeLog = DiagnosticsReportChangeLog.Create(timeline.PublicChangeLog);
            PrivateChangeLog = DiagnosticsReportChangeLog.Create(timeline.PrivateChangeLog);
            // UndoChangeLogs must be non-null; a null change log inside it becomes a null element
            // of the array.
            UndoChangeLogs = timeline.UndoChangeLogs.Select(DiagnosticsReportChangeLog.Create).ToArray();
            // The update protocol is kept as text, or null when absent.
            UpdateProtocol = timeline.UpdateProtocol?.ToString();
            LastUpdate = DiagnosticsReportTimelineLastUpdate.Create(timeline.LastUpdate);
        }

        public static DiagnosticsReportTimeline Create(Timeline timeline)
        {
            // Null input maps to null, keeping null elements of the timelines array in place.
            if (timeline != null)
                return new DiagnosticsReportTimeline(timeline);
            return null;
        }
    }
}
