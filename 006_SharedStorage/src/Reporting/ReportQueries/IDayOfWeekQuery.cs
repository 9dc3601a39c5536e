using System;

namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>
    /// A query limited to some days of the week; null means every day.
    /// </summary>
    public interface IDayOfWeekQuery
    {
        DayOfWeek[] DaysOfWeek { get; }
    }
}
