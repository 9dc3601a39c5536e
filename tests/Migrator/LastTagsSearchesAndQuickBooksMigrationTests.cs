using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using Shared.Storage.DocumentDb;
using Shared.Storage.QuickBooksSettings;
using Tests.Storage;
using Xunit;

namespace Tests.Migrator
{
    public class LastTagsSearchesAndQuickBooksMigrationTests
    {
        [Fact]
        public async Task Last_tags_searches_and_quickbooks_settings_are_stored_in_the_new_store()
        {
            var reader = new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password);
            var migrationInfo = new MigrationInfo();
            migrationInfo.SourceTimelineIdToTargetTimelineMap.Add(4, new ViewTimeline { TimelineKey = "tags-key" });

            using (var host = await StorageHost.StartAsync())
            {
                var documentDatabase = host.Container.Resolve<DocumentDatabase>();
                var lastTags = new LastActiveTagDatabase(documentDatabase);
                await lastTags.InsertOrUpdate(LastTagMapper.MapLastActiveTag(reader, CancellationToken.None), CancellationToken.None);
                await lastTags.InsertOrUpdate(LastTagMapper.MapLastStopwatchTag(reader, CancellationToken.None), CancellationToken.None);
                await lastTags.InsertOrUpdate(LastTagMapper.MapLastTimerDurations(reader, CancellationToken.None), CancellationToken.None);
                await lastTags.InsertOrUpdate(LastTagMapper.MapLastPomodoroTag(reader, CancellationToken.None), CancellationToken.None);
                await new RecentSearchesDatabase(documentDatabase).SaveAsync(RecentSearchLoader.GetRecentSearches(reader, migrationInfo, CancellationToken.None), CancellationToken.None);
                var quickBooks = new QuickBooksSettingsDatabase(documentDatabase);
                await quickBooks.SaveAsync(QuickBooksSettingsBuilder.BuildSettings(reader, CancellationToken.None), CancellationToken.None);

                Assert.Equal("Stopwatch", (await documentDatabase.GetAsync<LastActiveTagController>(DocumentQuery.All, CancellationToken.None)).Single().Name);
                Assert.Equal("Wrote the report", (await documentDatabase.GetAsync<LastStopwatchTag>(DocumentQuery.All, CancellationToken.None)).Single().Notes);
                Assert.Equal(new[] { "Short", "Long" }, (await documentDatabase.GetAsync<LastTimerDurations>(DocumentQuery.All, CancellationToken.None)).Single().DurationList.Select(d => d.Key));
                var pomodoro = (await documentDatabase.GetAsync<LastPomodoroTag>(DocumentQuery.All, CancellationToken.None)).Single();
                Assert.Equal(new[] { "Project A" }, pomodoro.WorkTag.Tags);
                Assert.Equal("Walk", pomodoro.BreakTag.Notes);
                // The search on timeline 2 is dropped: that timeline was not migrated.
                var search = (await documentDatabase.GetAsync<RecentSearches>(DocumentQuery.All, CancellationToken.None)).Single().Searches.Single();
                Assert.Equal(("Project A", "tags-key"), (search.SearchText, search.TimelineKey));
                var settings = await quickBooks.GetSingleAsync(CancellationToken.None);
                Assert.Equal(("Customer:Job", "Consulting", true, 1), (settings.JobText, settings.ServiceItemText, settings.IsItemUnderJob, settings.Billable));
            }
        }
    }
}
