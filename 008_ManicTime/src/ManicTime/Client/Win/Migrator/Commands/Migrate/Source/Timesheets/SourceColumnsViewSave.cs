/*
 * Mutable saved timesheet column settings, with comment inclusion, zero-column hiding and integer
 * column type codes.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceColumnsViewSave
    {
        public bool IncludeComments { get; set; }

        public bool HideZeroResultColumns { get; set; }

        public int[] ColumnTypes { get; set; }
    }
}
