/*
 * Group statistics row: its id and an operator string.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbGroupStatistics
    {
        public int GroupStatisticsId { get; set; }
        public string Operator { get; set; }
    }
}
