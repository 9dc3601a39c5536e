/*
 * Row tying a group statistics id to an optional group and an optional folder.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbGroupStatisticsGroup
    {
        public int GroupStatisticsGroupId { get; set; }
        public int GroupStatisticsId { get; set; }
        /// <summary>
        /// Both GroupId and FolderId are nullable, so either one may be missing.
        /// </summary>
        public int? GroupId { get; set; }
        public int? FolderId { get; set; }
    }
}
