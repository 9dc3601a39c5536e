/*
 * One recent search: the text searched for and its timeline id.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch
{
    public class SourceRecentSearch
    {
        public string SearchText { get; set; }
        public int TimelineId { get; set; }
    }
}
