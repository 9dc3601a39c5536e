using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests.Storage.Reporting
{
    /// <summary>
    /// The storage with the activity report on and the report services started.
    /// </summary>
    internal static class ReportingHost
    {
        /// <summary>
        /// Query hard-codes the device name "pc" and takes the environment id from the timeline, so
        /// both must match this environment.
        /// </summary>
        public static readonly SystemEnvironment Environment = new SystemEnvironment { EnvironmentId = "env-1", DeviceName = "pc" };

        public static Task<StorageHost> StartAsync()
        {
            // The activity report is turned on, and the update service is added so that changes
            // reach the report tables.
            return StorageHost.StartAsync("{\"activityReport\": {\"enabled\": true}}", addServices: r => r.Add<ReportUpdateService>());
        }

        public static async Task<Timeline> CreateTimelineAsync(StorageHost host, string key, ChangeLogSchema schema, params (string Type, EntityValues Values)[] entities)
        {
            var service = host.Container.Resolve<ITimelineService>();
            var timeline = await service.CreateTimelineAsync(CreateTimeline.ClientMaster(key, 1, key, schema, null, Environment), CancellationToken.None);
            // Change ids start from Zero and advance once per entity. Entity ids are the position
            // plus 1.
            var changeId = RandomSequence.Zero;
            return await service.AddChangesAsync(timeline, entities.Select((e, i) =>
                Change.CreateNew(changeId = changeId.Next(), e.Type, i + 1, e.Values)), null, Environment, true, CancellationToken.None);
        }

        /// <summary>
        /// Entity ids follow the order of the entities, from 1.
        /// </summary>
        public static (string, EntityValues) Entity(string type, params object[] namesAndValues)
        {
            return (type, TimelineStorageTests.Values(namesAndValues));
        }

        /// <summary>
        /// An activity of the group (or group list) with the given id, from start (UTC) for the
        /// given minutes.
        /// </summary>
        public static (string, EntityValues) Activity(string reference, int id, string start, int minutes)
        {
            // The offset is appended so that the start string is read as UTC.
            var startTime = DateTimeOffset.Parse(start + "+00:00");
            var interval = ActivityTimeInterval.CreateValidOrNull(startTime, startTime.AddMinutes(minutes)).CreateFieldValue();
            return Entity(EntityTypes.Activity, reference, id, interval.Key, interval.Value);
        }

        /// <summary>
        /// Waits until the generator has written the timeline's last change into its report.
        /// </summary>
        public static async Task<Report> WaitForReportAsync(StorageHost host, Timeline timeline)
        {
            // Waits up to 30 seconds. A null report, or one whose position is short of the last
            // change id, fails the assertion below.
            var report = await host.Container.Resolve<ReportService>().WaitForReportAsync("Activity", timeline.PublishKey, timeline.GetLastChangeId(), TimeSpan.FromSeconds(30), CancellationToken.None);
            Assert.Equal(timeline.GetLastChangeId(), report?.SubscriptionPosition);
            return report;
        }

        /// <summary>
        /// Week start is Monday. shiftDayStart defaults to 0, which means no shift.
        /// </summary>
        public static CommonReportQuery Query(ReportGroupType groupType, Timeline timeline, int shiftDayStart = 0)
        {
            return new CommonReportQuery(new[] { groupType }, new[]
            {
                new CommonReportTimeline
                {
                    TimelineKey = timeline.TimelineKey,
                    TimelinePublishKey = timeline.PublishKey,
                    DeviceName = "pc",
                    SchemaName = timeline.Schema.Type.Name,
                    EnvironmentId = timeline.EnvironmentId,
                    Owner = new CommonReportUser { UserId = 1, DisplayName = "User" }
                }
            }, null, shiftDayStart, DayOfWeek.Monday);
        }
    }
}
