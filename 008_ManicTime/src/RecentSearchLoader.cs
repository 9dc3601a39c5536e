/*
 * Turns the recent searches read from the source database into target RecentSearches. Each
 * search's source timeline id is translated to a target timeline key through the migration's
 * timeline map, and searches whose timeline has no entry are dropped. With an empty map every
 * search is dropped and the result is an empty array.
 */
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;

class RecentSearchLoader
{
    /// <summary>
    /// Transform source recent searches to target recent searches
    /// </summary>
    public static RecentSearches GetRecentSearches(SourceDatabaseReader source, MigrationInfo migrationInfo, CancellationToken token)
    {
        var searches = source.GetRecentSearches(token);

        // Passing null through means callers must handle having nothing to save.
        if (searches == null)
        {
            return null;
        }

        var result = searches
            .Searches
            .Select(
                search =>
                {
                    // An unmapped timeline id gives null here, which marks the search for removal.
                    ViewTimeline viewTimeline = migrationInfo.SourceTimelineIdToTargetTimelineMap.GetValueOrDefault(search.TimelineId);
                    if (viewTimeline != null)
                    {
                        return new RecentSearch(search.SearchText, viewTimeline.TimelineKey);
                    }

                    return null; //WhereNotNull later
                }
            );

        // ToArray forces the lazy Select. For example, with three searches and one unmapped
        // timeline, the result holds two searches.
        return new RecentSearches(result.Where(xs => xs != null).ToArray());
    }
}
