using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timesheets;
using Tests.Storage;
using Xunit;

namespace Tests.Migrator
{
    public class StatisticsAndTimesheetMigrationTests
    {
        [Fact]
        public async Task Statistics_keep_their_kind_and_group_statistics_point_at_their_groups()
        {
            // The fixture holds exactly one statistics group, which Assert.Single below enforces.
            var groups = StatisticsMigrator.ReadStatisticsGroups(new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password), CancellationToken.None);

            using (var host = await StorageHost.StartAsync())
            {
                var documentDatabase = host.Container.Resolve<DocumentDatabase>();
                // The returned group's id must match the one read back from storage.
                var saved = await new StatisticsDatabase(documentDatabase).MigrateAsync(Assert.Single(groups), CancellationToken.None);
                var read = Assert.Single(await documentDatabase.GetAsync<StatisticsGroupDto>(DocumentQuery.All, CancellationToken.None));

                Assert.Equal(saved.StatisticsGroupId, read.StatisticsGroupId);
                Assert.Equal("Today", read.Name);
                // The statistics live inside the group document, so the text of a statistic is
                // found under the StatisticsGroups type.
                Assert.Equal("StatisticsGroups", await TargetStore.DocumentTypeOfAsync(host, "Top applications"));
                var plain = read.Statistics[0];
                // A plain statistic carries neither a key nor a schema name.
                Assert.Null(plain.Key);
                Assert.Null(plain.SchemaName);
                var top = read.Statistics[1];
                Assert.Equal("ManicTime/Applications", top.SchemaName);
                Assert.Equal(5, top.TopCount);
                Assert.Equal(1, top.TopType);
                // The group statistic is linked to group 9, "Project A", of the tags timeline (report group type 5, Tag).
                var group = read.Statistics[2];
                // Only a group statistic is given a key.
                Assert.NotNull(group.Key);
                Assert.Equal("Or", group.Operator);
                Assert.Equal(new[] { "Project A" }, group.GroupKeys.Select(k => k.Key));
                Assert.Equal(new[] { 5 }, group.GroupKeys.Select(k => k.ReportGroupType));
            }
        }

        [Fact]
        public async Task Timesheets_refer_to_the_migrated_timelines_and_drop_the_others()
        {
            var migrationInfo = new MigrationInfo();
            // Only source timeline 4 is mapped, and this map decides which timeline references in
            // the timesheets survive.
            migrationInfo.SourceTimelineIdToTargetTimelineMap.Add(4, new ViewTimeline { TimelineKey = "tags-key", SchemaName = "ManicTime/Tags" });

            var timesheets = TimesheetMapper.ReadTimesheets(new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password), migrationInfo, CancellationToken.None);

            using (var host = await StorageHost.StartAsync())
            {
                var database = new TimesheetDatabase(host.Container.Resolve<DocumentDatabase>());
                foreach (var timesheet in timesheets)
                    await database.SaveAsync(timesheet, CancellationToken.None);
                // The rows are sorted by id so that the asserts do not depend on the order the
                // store returns them in.
                var read = (await database.GetAllByOwnerIdAsync(0, CancellationToken.None)).OrderBy(t => t.TimesheetId).ToArray();

                Assert.Equal(new[] { "Main", "Billable hours" }, read.Select(t => t.Name));
                // Timeline 6 was not migrated.
                Assert.Equal(new[] { "Timeline:tags-key", "Timeline:tags-key" }, read.Select(t => t.DataFromIds));
                Assert.Equal(new[] { false, true }, read.Select(t => t.UseDecimalFormat));
                Assert.Equal(new[] { 1, 2 }, read.Select(t => t.DateRangeType));
                // GroupBy holds a comma-separated list of values.
                Assert.Equal(new[] { "0,1", "0" }, read.Select(t => t.GroupBy));
                Assert.Equal(new[] { 15, 0 }, read.Select(t => t.RoundAccuracy));
            }
        }
    }
}
