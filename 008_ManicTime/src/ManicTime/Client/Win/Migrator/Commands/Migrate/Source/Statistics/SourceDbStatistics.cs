/*
 * Statistics row with its name, color, visibility, type string, owning statistics group id and an
 * optional timeline.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbStatistics
    {
        public int StatisticsId { get; set; }
        public string Name { get; set; }
        public int Color { get; set; }
        public bool IsVisible { get; set; }
        public string StatisticsType { get; set; }
        /// <summary>
        /// Has the same name as SourceDbStatisticsGroup.StatisticsGroupId.
        /// </summary>
        public int StatisticsGroupId { get; set; }
        public int? TimelineId { get; set; }
    }
}
