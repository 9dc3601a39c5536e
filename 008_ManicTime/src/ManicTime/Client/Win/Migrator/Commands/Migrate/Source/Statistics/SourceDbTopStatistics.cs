/*
 * Top statistics row: how many entries to show, a type string and an optional folder.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbTopStatistics
    {
        public int TopStatisticsId { get; set; }
        public int TopCount { get; set; }
        public string TopType { get; set; }
        public int? FolderId { get; set; }
    }
}
