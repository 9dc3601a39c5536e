namespace Shared.Storage.Reporting.ReportQueries.TopGroups
{
    /// <summary>
    /// One row of a top list: a group (or a user) and its hours.
    /// </summary>
    public class TopGroupResult
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public double TotalHours { get; set; }
    }
}
