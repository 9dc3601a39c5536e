using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Shared.Storage.AppSettings;
using Shared.Storage.DocumentDb;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Sqlite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timesheets;
using Xunit;

namespace Tests.Migrator
{
    /// <summary>
    /// The migration runs once for the whole class. The tests only read its result.
    /// </summary>
    public class MigrationRunTests : IClassFixture<MigratedSample>
    {
        private readonly MigratedSample _sample;

        public MigrationRunTests(MigratedSample sample)
        {
            _sample = sample;
        }

        /// <summary>
        /// Single throws when no timeline, or more than one, has the name.
        /// </summary>
        private Task<Timeline> TimelineAsync(string name)
        {
            return _sample.Store.Container.Resolve<ITimelineService>().GetTimelinesAsync(CancellationToken.None)
                .ContinueWith(t => t.Result.Single(x => x.Name == name));
        }

        private async Task<Change[]> ChangesAsync(string name)
        {
            var timeline = await TimelineAsync(name);
            return (await _sample.Store.Container.Resolve<ITimelineService>().GetChangesAsync(timeline.TimelineKey, 1, int.MaxValue, 100000, CancellationToken.None)).Changes;
        }

        [Fact]
        public void The_run_moves_the_new_store_into_place_and_deletes_the_old_database()
        {
            Assert.Equal(0, _sample.Run.ExitCode);
            Assert.Equal("Checking source database.", _sample.Run.Messages.First());
            Assert.Equal("Done", _sample.Run.Messages.Last());
            Assert.Equal(100, _sample.Run.Progress.Max());
            Assert.True(File.Exists(Path.Combine(_sample.Folder, "ManicTimeCore.db")));
            // The old database is deleted only after a successful run. A database named on the
            // command line is kept.
            Assert.False(File.Exists(Path.Combine(_sample.Folder, "ManicTime.sdf")));
            // The run writes its temporary files under Temp. None may be left after it ends.
            Assert.Empty(Directory.GetFiles(Path.Combine(_sample.Folder, "Temp"), "ManicTimeCore.db*.tmp"));
        }

        [Fact]
        public async Task The_timelines_are_in_the_new_store_with_their_groups_and_activities()
        {
            var timelines = await _sample.Store.Container.Resolve<ITimelineService>().GetTimelinesAsync(CancellationToken.None);
            // The names are sorted before the comparison, so the store's order does not matter.
            Assert.Equal(new[] { "Applications", "Calendar", "Computer usage", "Documents", "Tags", "Team tags" }, timelines.Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(ChangeLogSchemas.Tag.Type.Name, timelines.Single(t => t.Name == "Tags").Schema.Type.Name);

            var applications = await ChangesAsync("Applications");
            // Application groups are keyed by executable name. folderId points at the folder
            // entity of the same timeline.
            var notepad = applications.Single(c => c.EntityType == EntityTypes.Group && c.NewValues.GetValue<string>("key") == "notepad.exe");
            var office = applications.Single(c => c.EntityId == notepad.NewValues.GetValue<int>("folderId"));
            Assert.Equal("Office", office.NewValues.GetValue<string>("name"));
            var activity = applications.Single(c => c.EntityType == EntityTypes.Activity && c.NewValues.GetValue<int?>("groupId") == notepad.EntityId);
            Assert.Equal("report.txt - Notepad", activity.NewValues.GetValue<string>("name"));
            // The start keeps its offset of one hour, and the activity lasts one hour.
            Assert.Equal(new DateTimeOffset(2024, 3, 5, 9, 0, 0, TimeSpan.FromHours(1)), activity.NewValues.GetActivityTimeInterval().Start);
            Assert.Equal(TimeSpan.FromHours(1), activity.NewValues.GetActivityTimeInterval().End - activity.NewValues.GetActivityTimeInterval().Start);

            var tags = await ChangesAsync("Tags");
            var tagged = tags.Single(c => c.EntityType == EntityTypes.Activity && c.NewValues.GetValueOrDefault<string>("Notes") == "Wrote the report");
            // A tagged activity points through groupListId at a tag list. The list's groupIds are
            // the tag groups.
            var tagList = tags.Single(c => c.EntityId == tagged.NewValues.GetValue<int>("groupListId"));
            Assert.Equal(new[] { "Billable", "Project A" }, tagList.NewValues.GetArray<int>("groupIds")
                .Select(id => tags.Single(c => c.EntityId == id).NewValues.GetValue<string>("key")).OrderBy(k => k));

            var computerUsage = await ChangesAsync("Computer usage");
            // Activities keep their source order: active, inactive, active.
            Assert.Equal(new bool?[] { true, false, true }, computerUsage.Where(c => c.EntityType == EntityTypes.Activity).Select(c => c.NewValues.GetValue<bool?>("isActive")));
        }

        [Fact]
        public async Task Changes_come_after_the_entities_they_refer_to_with_consecutive_ids()
        {
            foreach (var timeline in await _sample.Store.Container.Resolve<ITimelineService>().GetTimelinesAsync(CancellationToken.None))
            {
                var changes = await ChangesAsync(timeline.Name);
                // Sequences and entity ids both run from 1 to the count with no gap, so each
                // change has a new entity.
                Assert.Equal(Enumerable.Range(1, changes.Length), changes.Select(c => c.ChangeId.Sequence));
                Assert.Equal(Enumerable.Range(1, changes.Length), changes.Select(c => c.EntityId));
                foreach (var change in changes)
                {
                    // Every id a change refers to must be lower than its own, so the referenced
                    // entity was written earlier.
                    var referenced = new[] { "folderId", "groupId", "groupListId" }.Select(f => change.NewValues.GetValueOrDefault<int?>(f))
                        .Concat(change.NewValues.GetArrayOrDefault<int>("groupIds", new int[0]).Select(id => (int?)id));
                    Assert.All(referenced.Where(id => id != null), id => Assert.True(id < change.EntityId));
                }
                // The change log's EntityId is the last id given out, here the count of changes.
                Assert.Equal(changes.Length, timeline.PublicChangeLog.EntityId);
            }
        }

        [Fact]
        public void Plug_in_timelines_get_their_view_from_their_plug_in()
        {
            // Reads the view documents directly from the SQLite file rather than through the
            // store.
            var views = ViewTimelines(_sample.Folder);

            var calendar = views.Single(v => (string)v["displayName"] == "Calendar");
            Assert.Equal("googlecalendar", (string)calendar["sourceType"]);
            Assert.Equal(new[] { "ann@example.com" }, calendar["properties"]["calendarsToShow"].ToObject<string[]>());
            var server = views.Single(v => (string)v["displayName"] == "Team tags");
            Assert.Equal("servertimeline", (string)server["sourceType"]);
            Assert.Equal("https://sync.example.com/api/timelines/2f1b6c0e", (string)server["sourceAddress"]);
            // One view per migrated timeline: six.
            Assert.Equal(6, views.Length);
        }

        [Fact]
        public async Task Settings_servers_statistics_timesheets_tags_searches_and_tag_sources_are_in_the_new_store()
        {
            var container = _sample.Store.Container;
            var documents = container.Resolve<DocumentDatabase>();
            async Task<T[]> ReadAsync<T>() => await documents.GetAsync<T>(DocumentQuery.All, CancellationToken.None);

            var settings = await container.Resolve<SettingsDatabase>().GetAsync(CancellationToken.None);
            // The tag server is stored under TagSource_Migration_AssignedByUserVersion. The other
            // servers are stored under TagSource_Migration_AssignedByAutomationVersion.
            var server = settings.Get<SettingsServerDto>(DynamicSettingKeys.TagSource_Migration_AssignedByUserVersion);
            Assert.Equal("https://sync.example.com", server.Url);
            // The password is stored protected. Decrypting it gives the old one back.
            Assert.Equal("secret", new ProtectedSettingsStore().Decrypt(server.Password));
            Assert.Equal(new[] { "https://backup.example.com" }, settings.Get<SettingsServerDto[]>(DynamicSettingKeys.TagSource_Migration_AssignedByAutomationVersion).Select(s => s.Url));
            Assert.Equal(2, settings.Get<JArray>("PinnedTags").Count);
            Assert.Equal("r", (string)settings.Get<JArray>("TagShortcuts")[0]["Key"]);
            Assert.Equal("5b1f0d9e-3c44-4c55-9a61-0a4f1c2d7e88", (await container.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(CancellationToken.None)).EnvironmentId);

            new StatisticsDatabase(documents);
            Assert.Equal("Today", Assert.Single(await ReadAsync<StatisticsGroupDto>()).Name);
            var timesheets = await new TimesheetDatabase(documents).GetAllByOwnerIdAsync(0, CancellationToken.None);
            Assert.Equal(new[] { "Billable hours", "Main" }, timesheets.Select(t => t.Name).OrderBy(n => n));
            new LastActiveTagDatabase(documents);
            Assert.Equal("Stopwatch", Assert.Single(await ReadAsync<LastActiveTagController>()).Name);
            Assert.Equal("Walk", Assert.Single(await ReadAsync<LastPomodoroTag>()).BreakTag.Notes);
            new RecentSearchesDatabase(documents);
            Assert.Equal(new[] { "report", "Project A" }, Assert.Single(await ReadAsync<RecentSearches>()).Searches.Select(x => x.SearchText));
            Assert.Equal("Consulting", (await new QuickBooksSettingsDatabase(documents).GetSingleAsync(CancellationToken.None)).ServiceItemText);
            new TagSourceInstanceDatabase(documents);
            new TagCombinationListDatabase(documents);
            // Four tag source instances and one tag combination list are moved.
            Assert.Equal(4, (await ReadAsync<TagSourceInstanceDocument>()).Length);
            Assert.Single(await ReadAsync<TagCombinationListDto>());
        }

        internal static JObject[] ViewTimelines(string folder)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "ManicTimeCore.db")))
            {
                // The file is opened with the same password the migrator is given.
                connection.OpenAsync(OldDatabase.Password, true, CancellationToken.None).Wait();
                var command = connection.CreateCommand();
                command.CommandText = "select Id, Content from Document where DocumentType = 'ViewTimeline'";
                using (var reader = command.ExecuteReader())
                    return Enumerable.Range(0, int.MaxValue).TakeWhile(_ => reader.Read())
                        .Select(_ => JObject.Parse(reader.GetString(1))).ToArray();
            }
        }
    }
}
