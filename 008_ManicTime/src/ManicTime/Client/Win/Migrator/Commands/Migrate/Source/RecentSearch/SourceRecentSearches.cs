/*
 * Container for a sequence of SourceRecentSearch entries.
 */
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch
{
    public class SourceRecentSearches
    {
        public IEnumerable<SourceRecentSearch> Searches { get; set; }
    }
}
