/*
 * Integration tests that start a storage host, seed timelines through the static helpers of
 * ReportingHost, and check storage services resolved from its container. Each test waits for the
 * report of the seeded timeline before querying, so services read data that has already been
 * processed. The tests cover host start and stop, alert progress, timeline state updates and the
 * diagnostics report.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared.Intervals;
using Shared.Storage;
using Shared.Storage.Diagnostics;
using Shared.Storage.TimelineAlerts;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;
using static Tests.Storage.Reporting.ReportingHost;

namespace Tests.Storage
{
    public class StorageServicesTests
    {
        /// <summary>
        /// Shorthand passed wherever the services take a token, so no call here is ever cancelled.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task The_storage_services_start_and_stop_through_the_startup_service_controller()
        {
            var log = new StringWriter();
            var standardError = Console.Error;
            // Console.Error is swapped for a StringWriter so the host's log text can be asserted
            // after the host stops.
            Console.SetError(log);
            try
            {
                using (var host = await StorageHost.StartAsync("{\"activityReport\": {\"enabled\": true}}", addServices: r => r.AddStorageServices()))
                    host.Stop();
            }
            finally
            {
                // Restored in finally so a failing start does not leave later tests writing into
                // this writer.
                Console.SetError(standardError);
            }
            // Passes only if the stop message was logged and no error-level line appeared during
            // start and stop.
            Assert.Contains("All reports stopped.", log.ToString());
            Assert.DoesNotContain(" ERROR ", log.ToString());
        }

        [Fact]
        public async Task An_alert_s_progress_is_the_time_of_its_group_s_activities_within_the_range()
        {
            using (var host = await StartAsync())
            {
                // For the asserted 60 minutes to hold, groupId 1 must be the notepad group, and
                // the last argument must be minutes.
                var apps = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000"),
                    Entity(EntityTypes.Group, "key", "calc", "name", "Calculator", "color", "00ff00"),
                    Activity("groupId", 1, "2024-03-04T08:30:00", 60),
                    Activity("groupId", 1, "2024-03-04T10:00:00", 30),
                    Activity("groupId", 2, "2024-03-04T11:00:00", 30));
                // Waits so the alert service below sees the processed activities.
                await WaitForReportAsync(host, apps);
                var alert = await host.Container.Resolve<TimelineAlertsDatabase>().SaveAsync(new TimelineAlertRuleDto(
                    new TimelineAlertKeyDto("apps", "ManicTime/Applications", "0000ff", "Notes", "notepad", null), 3600, null, true), None);

                // The range starts at 09:00. The 08:30 to 09:30 activity counts only 30 minutes,
                // and 10:00 to 10:30 adds 30 more, making 60. The calc activity is in another
                // group and is left out.
                var progress = await host.Container.Resolve<TimelineAlertsService>().GetProgressItemsAsync(Reporting.ReportingHost.Environment.EnvironmentId,
                    Interval.Create(new DateTime(2024, 3, 4, 9, 0, 0), new DateTime(2024, 3, 5)), None);

                Assert.Equal(TimeSpan.FromMinutes(60), progress.alertDurations[alert.Key.TimelineAlertId]);
                Assert.Equal(("Notepad", "ff0000"), (progress.alertDisplays[alert.Key.TimelineAlertId].DisplayName, progress.alertDisplays[alert.Key.TimelineAlertId].Color));
            }
        }

        [Fact]
        public async Task An_activity_cut_out_of_a_timeline_state_s_range_leaves_the_state_when_it_is_updated()
        {
            using (var host = await StartAsync())
            {
                var apps = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000"),
                    Activity("groupId", 1, "2024-03-04T09:00:00", 120));
                await WaitForReportAsync(host, apps);
                var reader = host.Container.Resolve<TimestampedTimelineStateReader>();
                var range = Interval.Create(new DateTime(2024, 3, 4, 10, 0, 0), new DateTime(2024, 3, 4, 12, 0, 0));
                // First read with no earlier state, so it builds the state for 10:00 to 12:00.
                var state = await reader.GetTimelineStateAsync(apps, range, null, false, None);

                // Item1 of the result is taken as the timeline for the calls that follow.
                apps = (await host.Container.Resolve<ActivityService>().DeleteActivitiesAsync(apps,
                    new[] { Interval.Create(new DateTime(2024, 3, 4, 9, 30, 0), new DateTime(2024, 3, 4, 10, 0, 0)) }, None)).Item1;
                await WaitForReportAsync(host, apps);
                // The earlier state is passed in so the read updates it rather than building it
                // anew.
                state = await reader.GetTimelineStateAsync(apps, range, state, false, None);

                // The 09:00 to 11:00 activity was split to 09:00 to 09:30 and 10:00 to 11:00. Only
                // the second piece lies in the range, so it alone must remain.
                Assert.Equal(new[] { "10:00-11:00" }, state.Activities.Values.Select(a => $"{a.StartTime:HH:mm}-{a.EndTime:HH:mm}"));
            }
        }

        [Fact]
        public async Task The_diagnostics_report_holds_the_timelines_and_their_reports()
        {
            using (var host = await StartAsync())
            {
                var apps = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000"));
                await WaitForReportAsync(host, apps);

                var report = await host.Container.Resolve<DiagnosticsReportGenerator>().CreateReportAsync(None);

                // One timeline was created, so the report must hold exactly one timeline and one
                // report, linked by the publish key.
                Assert.Equal("apps", Assert.Single(report.Timelines).TimelineKey);
                Assert.Equal(apps.PublishKey, Assert.Single(report.Reports).TimelinePublishKey);
                Assert.NotEmpty(report.System.InstalledDotNetVersions);
            }
        }
    }
}
