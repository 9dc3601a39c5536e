namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// How a group time table keys its rows; the name is part of the table name.
    /// </summary>
    public enum ActivityReportTimeGrouping
    {
        /// <summary>
        /// One row per clock hour.
        /// </summary>
        Day,

        /// <summary>
        /// One row per year, hour of day and day of week; Hour holds January 1 of the year at that
        /// hour of day.
        /// </summary>
        Year
    }
}
