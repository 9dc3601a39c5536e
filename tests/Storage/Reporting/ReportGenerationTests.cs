using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Shared.Storage;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.ReportQueries.GroupTotal;
using Shared.Storage.Reporting.ReportQueries.Tags;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;
using static Tests.Storage.Reporting.ReportingHost;

namespace Tests.Storage.Reporting
{
    public class ReportGenerationTests
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private static readonly Date Monday = new Date(2024, 3, 4);

        /// <summary>
        /// Ids follow entity order: groups 1 and 2, group list 3 joining them, and the activity 4,
        /// which references list 3.
        /// </summary>
        private static Task<Timeline> CreateTagTimelineAsync(StorageHost host, string start, int minutes)
        {
            return CreateTimelineAsync(host, "tags", ChangeLogSchemas.Tag,
                Entity(EntityTypes.Group, "key", "Client A", "name", "Client A", "color", "ff0000"),
                Entity(EntityTypes.Group, "key", "Project X", "name", "Project X", "color", "ff0000"),
                Entity(EntityTypes.GroupList, "groupIds", new[] { 1, 2 }),
                Activity("groupListId", 3, start, minutes));
        }

        /// <summary>
        /// The result is in hours in these tests. For example, 90 plus 30 minutes gives 2.0.
        /// </summary>
        private static Task<double> GetGroupTotalAsync(StorageHost host, Timeline timeline, Date from, Date to, DayOfWeek[] daysOfWeek = null, int[] hoursOfDay = null)
        {
            return host.Container.Resolve<GroupTotalReports>().GetAsync(
                new GetGroupTotalQuery(from, to, daysOfWeek, hoursOfDay, null, Query(ReportGroupType.Application, timeline)), None);
        }

        [Fact]
        public async Task Changes_added_to_a_timeline_end_up_in_the_report_tables()
        {
            using (var host = await StartAsync())
            {
                var timeline = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Folder, "key", "office", "name", "Office", "color", "ff0000"),
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000", "folderId", 1),
                    Activity("groupId", 2, "2024-03-04T09:00:00", 90));
                await WaitForReportAsync(host, timeline);
                // The new values end the activity at 11:00, 120 minutes after 09:00.
                var activity = Activity("groupId", 2, "2024-03-04T09:00:00", 120).Item2;
                // The update targets entity 3, the activity. Its old values hold only the time
                // interval field of the 90-minute version.
                timeline = await host.Container.Resolve<ITimelineService>().AddChangesAsync(timeline, new[]
                {
                    new Change(timeline.GetLastChangeId().Next(), ChangeType.Update, EntityTypes.Activity, 3,
                        new EntityValues(Activity("groupId", 2, "2024-03-04T09:00:00", 90).Item2.Where(v => v.Key == ActivityTimeInterval.FieldName)), activity, false, DateTime.UtcNow)
                }, null, ReportingHost.Environment, true, None);
                await WaitForReportAsync(host, timeline);

                var database = host.Container.Resolve<IActivityReportDatabase>();
                var stored = Assert.Single((await database.GetActivitiesAsync(new[] { timeline.PublishKey }, null, null, None))[timeline.PublishKey]);
                // 09:00 plus 120 minutes is 11:00, which shows the update replaced the first
                // interval.
                Assert.Equal(new DateTime(2024, 3, 4, 11, 0, 0), stored.EndTime.DateTime);
                Assert.Equal("Notepad", Assert.Single(await database.EntityReportDatabase.GetGroupsAsync(timeline.PublishKey, new[] { 2 }, None)).Name);
                Assert.Equal("Office", Assert.Single(await database.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, null, None)).Name);
                var hours = await database.GetTotalSecondsByTimelineHourAsync(new[] { timeline.PublishKey }, null, ReportGroupType.Application,
                    host.Container.Resolve<CommonReportingQueries>().GetHourQueryByTable(Monday, Monday, true, 0), None);
                // 09:00 to 11:00 splits into two full hours of 3600 seconds each.
                Assert.Equal(new[] { 3600, 3600 }, hours.OrderBy(h => h.Hour).Select(h => h.TotalSeconds));
            }
        }

        [Fact]
        public async Task A_tag_report_and_a_group_total_report_answer_with_the_times_of_the_input()
        {
            using (var host = await StartAsync())
            {
                var apps = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000"),
                    Entity(EntityTypes.Group, "key", "calc", "name", "Calculator", "color", "ff0000"),
                    Activity("groupId", 1, "2024-03-04T09:00:00", 90),
                    Activity("groupId", 2, "2024-03-04T10:30:00", 30));
                var tags = await CreateTagTimelineAsync(host, "2024-03-04T10:00:00", 120);
                await WaitForReportAsync(host, apps);
                await WaitForReportAsync(host, tags);

                // Notepad's 90 minutes plus Calculator's 30 give 2.0. The year-wide range must
                // return the same total.
                Assert.Equal(2.0, await GetGroupTotalAsync(host, apps, Monday, Monday));
                Assert.Equal(2.0, await GetGroupTotalAsync(host, apps, new Date(2024, 1, 1), new Date(2024, 12, 31)));
                var tagReport = await host.Container.Resolve<TagReports>().GetAsync(
                    new GetTagsQuery(Monday, Monday, null, null, null, TagReportTotalBy.All, null, Query(ReportGroupType.Tag, tags)), None);
                // The row name joins the names of the tags in list 3.
                Assert.Equal("Client A, Project X", Assert.Single(tagReport.Rows).Name);
                // The tag activity runs from 10:00 for 120 minutes, which is 7200 seconds.
                Assert.Equal(7200, tagReport.TotalSeconds[0][0]);
            }
        }

        [Fact]
        public async Task With_a_day_start_shift_early_hours_count_on_the_day_before()
        {
            using (var host = await StartAsync())
            {
                // The activity starts at 02:00 on Tuesday. With the day start shifted by 4, it
                // must count on Monday: 3600 for Monday and 0 for Tuesday.
                var tags = await CreateTagTimelineAsync(host, "2024-03-05T02:00:00", 60);
                await WaitForReportAsync(host, tags);

                var tagReport = await host.Container.Resolve<TagReports>().GetAsync(
                    new GetTagsQuery(Monday, Monday + 1, null, null, null, TagReportTotalBy.Day, null, Query(ReportGroupType.Tag, tags, 4)), None);

                Assert.Equal(new[] { Monday.StartDateTime(), (Monday + 1).StartDateTime() }, tagReport.Columns.Cast<DateTime>());
                Assert.Equal(new long[] { 3600, 0 }, tagReport.TotalSeconds[0]);
            }
        }

        [Fact]
        public async Task Hour_and_day_of_week_filters_keep_only_the_matching_time()
        {
            using (var host = await StartAsync())
            {
                var apps = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000"),
                    Activity("groupId", 1, "2024-03-04T09:00:00", 60),
                    Activity("groupId", 1, "2024-03-05T14:00:00", 90));
                await WaitForReportAsync(host, apps);

                // Only the Monday activity of 60 minutes is kept, giving 1.0.
                Assert.Equal(1.0, await GetGroupTotalAsync(host, apps, Monday, Monday + 1, new[] { DayOfWeek.Monday }));
                // Hour 15 keeps 15:00 to 15:30 of the 14:00 to 15:30 activity, giving 0.5.
                Assert.Equal(0.5, await GetGroupTotalAsync(host, apps, Monday, Monday + 1, null, new[] { 15 }));
            }
        }

        [Fact]
        public async Task The_report_of_a_deleted_timeline_is_collected()
        {
            using (var host = await StartAsync())
            {
                var apps = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000"),
                    Activity("groupId", 1, "2024-03-04T09:00:00", 60));
                await WaitForReportAsync(host, apps);

                await host.Container.Resolve<ITimelineService>().DeleteTimelineAsync("apps", "test", ReportingHost.Environment, None);
                // The collector is run directly, so the test does not wait for a schedule.
                // Afterwards the report, its totals and the common group entry for notepad's key
                // hash must all be gone.
                await host.Container.Resolve<ReportGarbageCollector>().CollectGarbageAsync(None);

                var database = host.Container.Resolve<IActivityReportDatabase>();
                Assert.Null(await database.GetReportAsync(apps.PublishKey, None));
                Assert.Equal(0.0, await GetGroupTotalAsync(host, apps, Monday, Monday));
                Assert.Empty(await database.GetCommonGroupIdsAsync(new[] { new ActivityReportCommonKey((byte)ReportGroupType.Application, ReportHelper.CreateKeyHash("notepad")) }, None));
            }
        }
    }
}
