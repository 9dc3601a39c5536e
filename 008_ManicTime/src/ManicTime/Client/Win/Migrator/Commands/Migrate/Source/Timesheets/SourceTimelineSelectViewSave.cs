/*
 * Saved timesheet timeline selection, held as a string array.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceTimelineSelectViewSave
    {
        public string[] SelectedTimelines { get; set; }
    }
}
