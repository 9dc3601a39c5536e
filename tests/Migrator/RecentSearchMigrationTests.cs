using System.Linq;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using Xunit;

namespace Tests.Migrator
{
    public class RecentSearchMigrationTests
    {
        [Fact]
        public void A_search_on_a_timeline_that_was_not_migrated_is_dropped()
        {
            var migrationInfo = new MigrationInfo();
            // Only source timeline 4 is mapped. Searches on any other timeline are dropped, which
            // leaves one, with the mapped key.
            migrationInfo.SourceTimelineIdToTargetTimelineMap.Add(4, new ViewTimeline { TimelineKey = "tags-key" });

            var searches = RecentSearchLoader.GetRecentSearches(new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password), migrationInfo, CancellationToken.None);

            var search = Assert.Single(searches.Searches);
            Assert.Equal(("Project A", "tags-key"), (search.SearchText, search.TimelineKey));
        }
    }
}
