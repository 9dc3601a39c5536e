namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>
    /// Who a report's rows stand for: everyone together, each user, each team or each device.
    /// </summary>
    public enum GroupByUnit
    {
        Total,
        Users,
        Teams,
        Sources
    }
}
