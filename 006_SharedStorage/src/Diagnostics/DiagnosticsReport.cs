/*
 * Top-level diagnostics snapshot that turns raw system, device, process, user, timeline, history
 * and report data into flat report records. Each input array is mapped element by element through
 * the matching record's Create factory. The system section is built even when its inputs are null.
 * Instances come only from the static Create.
 */
using System.Diagnostics;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReport
    {
        public DiagnosticsReportSystem System { get; }

        public DiagnosticsReportUser[] Users { get; }

        public DiagnosticsReportTimelineEnvironment[] TimelineEnvironments { get; }

        public DiagnosticsReportTimeline[] Timelines { get; }

        public DiagnosticsReportTimelineHistoryEntry[] TimelineHistoryEntries { get; }

        public DiagnosticsReportReport[] Reports { get; }

        private DiagnosticsReport(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo,
            Process process, string dataLocation,
            ServerUser[] users, TimelineEnvironment[] timelineEnvironments, Timeline[] timelines,
            TimelineHistoryEntry[] timelineHistory, Report[] reports)
        {
            // DiagnosticsReportSystem accepts null system info, device info and process, so this
            // property is never null.
            System = DiagnosticsReportSystem.Create(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation);
            // A null input array leaves the property null, and a null element becomes a null entry
            // because each Create returns null for null input; for example, users of [u1, null]
            // yields two entries, the second null.
            Users = users?.Select(DiagnosticsReportUser.Create).ToArray();
            TimelineEnvironments = timelineEnvironments?.Select(DiagnosticsReportTimelineEnvironment.Create).ToArray();
            Timelines = timelines?.Select(DiagnosticsReportTimeline.Create).ToArray();
            TimelineHistoryEntries = timelineHistory?.Select(DiagnosticsReportTimelineHistoryEntry.Create).ToArray();
            Reports = reports?.Select(DiagnosticsReportReport.Create).ToArray();
        }

        public static DiagnosticsReport Create(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo,
            DeviceInfo deviceInfo, Process process, string dataLocation,
            ServerUser[] users, TimelineEnvironment[] timelineEnvironments, Timeline[] timelines,
            TimelineHistoryEntry[] timelineHistory, Report[] reports)
        {
            return new DiagnosticsReport(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation, users,
                timelineEnvironments, timelines, timelineHistory, reports);
        }
    }
}
