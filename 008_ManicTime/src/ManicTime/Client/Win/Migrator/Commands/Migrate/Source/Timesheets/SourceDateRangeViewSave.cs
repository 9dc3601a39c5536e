/*
 * Saved timesheet date range, given as a range type plus integer From and To bounds.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceDateRangeViewSave
    {
        public SourceDateRangeType DateRangeType { get; set; }
        public int From { get; set; }
        public int To { get; set; }
    }
}
