/*
 * Statistics group row with its name, display order, integer group type and grouping codes, an
 * optional graph type, an update timestamp and an optional timeline.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbStatisticsGroup
    {
        public int StatisticsGroupId { get; set; }
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
        public int StatisticsGroupType { get; set; }
        public int? GraphType { get; set; }
        public int GroupBy { get; set; }
        /// <summary>
        /// Stored as an int, not a DateTime.
        /// </summary>
        public int UpdatedTimestamp { get; set; }
        public int? TimelineId { get; set; }
    }
}
