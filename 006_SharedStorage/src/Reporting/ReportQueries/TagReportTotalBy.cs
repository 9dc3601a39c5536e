namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>
    /// The columns of a tag report.
    /// </summary>
    public enum TagReportTotalBy
    {
        All,
        Day,
        HourOfDay,
        Week,
        Month,
        Year,
        Team,
        User,
        Timeline
    }
}
