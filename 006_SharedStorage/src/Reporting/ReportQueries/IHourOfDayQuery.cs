namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>
    /// A query limited to some hours of the day (0 to 23); null means every hour.
    /// </summary>
    public interface IHourOfDayQuery
    {
        int[] HoursOfDay { get; }
    }
}
