namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    /// <summary>
    /// The date range of a saved timesheet view; stored and carried over as its number.
    /// </summary>
    public enum SourceDateRangeType
    {
    }
}
