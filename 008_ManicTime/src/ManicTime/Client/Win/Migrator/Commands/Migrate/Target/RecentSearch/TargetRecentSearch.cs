/*
 * Defines a recent-search record (search text plus timeline key) and an array wrapper for it. It
 * also defines a small store that registers the wrapper type with a document database when the
 * store is built and writes a wrapper as a new document on save. Callers build RecentSearches
 * first, then hand it to SaveAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch
{
    public class RecentSearch
    {
        public string SearchText { get; set; }
        public string TimelineKey { get; set; }

        public RecentSearch(string searchText, string timelineKey)
        {
            SearchText = searchText;
            TimelineKey = timelineKey;
        }
    }

    public class RecentSearches
    {
        public RecentSearch[] Searches { get; set; }

        public RecentSearches(RecentSearch[] searches)
        {
            Searches = searches;
        }
    }

    public class RecentSearchesDatabase
    {
        readonly Shared.Storage.DocumentDb.DocumentDatabase _documentDatabase;

        public RecentSearchesDatabase(Shared.Storage.DocumentDb.DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            // Registration runs in the constructor, so any instance is already configured before
            // SaveAsync can be called on it.
            _documentDatabase.Configure<RecentSearches>(DocumentConfiguration.Create<RecentSearches>());
        }

        public async Task SaveAsync(RecentSearches recentSearches, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) lets the continuation run without resuming on the caller's
            // captured context.
            await _documentDatabase.CreateAsync(recentSearches, cancellationToken).ConfigureAwait(false);
        }
    }
}
