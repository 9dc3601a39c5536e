using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared.Intervals;
using Shared.Storage;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Tagging;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;
using static Tests.Storage.Reporting.ReportingHost;

namespace Tests.Storage.TimelineEntities
{
    public class EntityEditingTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Groups 1 and 2 (Client A, Project X), list 3 joining them, and one activity from 09:00
        /// to 10:00. Returns after the report has caught up.
        /// </summary>
        internal static async Task<Timeline> CreateTagTimelineAsync(StorageHost host)
        {
            var timeline = await CreateTimelineAsync(host, "tags", ChangeLogSchemas.Tag,
                Entity(EntityTypes.Group, "key", "Client A", "name", "Client A", "color", "ff0000"),
                Entity(EntityTypes.Group, "key", "Project X", "name", "Project X", "color", "ff0000"),
                Entity(EntityTypes.GroupList, "groupIds", new[] { 1, 2 }),
                Activity("groupListId", 3, "2024-03-04T09:00:00", 60));
            await WaitForReportAsync(host, timeline);
            return timeline;
        }

        /// <summary>
        /// The timeline as it is now, once its report has caught up.
        /// </summary>
        private static async Task<Timeline> ReportedAsync(StorageHost host, string timelineKey)
        {
            var timeline = await host.Container.Resolve<ITimelineService>().GetTimelineAsync(timelineKey, None);
            await WaitForReportAsync(host, timeline);
            return timeline;
        }

        private static async Task<string[]> GetActivitiesAsync(StorageHost host, Timeline timeline)
        {
            var result = await host.Container.Resolve<IActivityReader>().GetActivitiesAsync(timeline, null, null, false, None);
            // Each activity becomes "HH:mm-HH:mm", followed by its tag list key when it has one,
            // sorted by start.
            return result.Activities.Values.OrderBy(a => a.StartTime)
                .Select(a => $"{a.StartTime:HH:mm}-{a.EndTime:HH:mm}" + (a.GroupListId == null ? "" : " " + result.GroupLists[a.GroupListId.Value].Key)).ToArray();
        }

        [Fact]
        public async Task A_renamed_tag_is_carried_by_the_activities_of_its_tag_lists()
        {
            using (var host = await StartAsync())
            {
                var tags = await CreateTagTimelineAsync(host);

                // Renames tag 1, Client A. Activities must then show the new name through list 3.
                Assert.Equal(TimelineEntityUpdateResult.Success, await host.Container.Resolve<TagService>().RenameTagsAsync(tags, new[] { 1 }, "Client B", false, None));

                Assert.Equal(new[] { "09:00-10:00 Client B, Project X" }, await GetActivitiesAsync(host, await ReportedAsync(host, "tags")));
            }
        }

        private static TagActivityToSave Save(string tagCombination, string start, int minutes)
        {
            var startTime = DateTimeOffset.Parse(start + "+00:00");
            return new TagActivityToSave(null, tagCombination, null, ActivityTimeInterval.CreateValidOrNull(startTime, startTime.AddMinutes(minutes)));
        }

        [Fact]
        public async Task A_tag_saved_in_overwrite_mode_cuts_other_tags_and_joins_the_same_tag()
        {
            using (var host = await StartAsync())
            {
                var tags = await CreateTagTimelineAsync(host);

                var result = await host.Container.Resolve<TagService>().SaveAsync(tags,
                    new[] { Save("Client A,Project X", "2024-03-04T10:00:00", 30), Save("Meeting", "2024-03-04T09:15:00", 15) }, TagMode.Overwrite, None);

                // Meeting from 09:15 to 09:30 cuts the 09:00 to 10:00 activity in two. The saved
                // Client A, Project X from 10:00 to 10:30 joins the 09:30 to 10:00 piece into
                // 09:30 to 10:30.
                Assert.Equal(new[] { "09:00-09:15 Client A, Project X", "09:15-09:30 Meeting", "09:30-10:30 Client A, Project X" }, await GetActivitiesAsync(host, await ReportedAsync(host, "tags")));
                // Expected order of the added changes: two activity changes, then a group, then a
                // group list, then an activity.
                Assert.Equal(new[] { EntityTypes.Activity, EntityTypes.Activity, EntityTypes.Group, EntityTypes.GroupList, EntityTypes.Activity }, result.AddedChanges.Select(c => c.EntityType));
            }
        }

        [Fact]
        public async Task A_tag_saved_in_fill_blanks_mode_takes_only_the_time_no_other_tag_has()
        {
            using (var host = await StartAsync())
            {
                var tags = await CreateTagTimelineAsync(host);

                await host.Container.Resolve<TagService>().SaveAsync(tags, new[] { Save("Meeting", "2024-03-04T08:30:00", 120) }, TagMode.FillBlanks, None);

                // From 08:30 to 10:30, Meeting keeps only 08:30 to 09:00 and 10:00 to 10:30 around
                // the hour already tagged.
                Assert.Equal(new[] { "08:30-09:00 Meeting", "09:00-10:00 Client A, Project X", "10:00-10:30 Meeting" }, await GetActivitiesAsync(host, await ReportedAsync(host, "tags")));
            }
        }

        [Fact]
        public async Task A_group_is_renamed_through_the_group_service()
        {
            using (var host = await StartAsync())
            {
                var apps = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000"),
                    Activity("groupId", 1, "2024-03-04T09:00:00", 60));
                await WaitForReportAsync(host, apps);

                await host.Container.Resolve<GroupService>().RenameGroupAsync(apps, new[] { 1 }, "Editor", None);

                apps = await ReportedAsync(host, "apps");
                var group = Assert.Single(await host.Container.Resolve<IActivityReportDatabase>().EntityReportDatabase.GetGroupsAsync(apps.PublishKey, None));
                // The rename changes only the name. The key stays "notepad".
                Assert.Equal(("notepad", "Editor"), (group.Key, group.Name));
            }
        }

        [Fact]
        public async Task Deleting_a_selection_cuts_it_out_of_the_activities()
        {
            using (var host = await StartAsync())
            {
                var apps = await CreateTimelineAsync(host, "apps", ChangeLogSchemas.Application,
                    Entity(EntityTypes.Group, "key", "notepad", "name", "Notepad", "color", "ff0000"),
                    Activity("groupId", 1, "2024-03-04T09:00:00", 120));
                await WaitForReportAsync(host, apps);

                await host.Container.Resolve<ActivityService>().DeleteActivitiesAsync(apps,
                    new[] { Interval.Create(new DateTime(2024, 3, 4, 9, 30, 0), new DateTime(2024, 3, 4, 10, 0, 0)) }, None);

                // Cutting 09:30 to 10:00 out of 09:00 to 11:00 leaves two pieces.
                Assert.Equal(new[] { "09:00-09:30", "10:00-11:00" }, await GetActivitiesAsync(host, await ReportedAsync(host, "apps")));
            }
        }
    }
}
