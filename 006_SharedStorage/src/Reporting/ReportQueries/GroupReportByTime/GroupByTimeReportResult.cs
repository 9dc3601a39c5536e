/*
 * Output shapes for time-bucketed group reports: one result per group with hours for each period
 * start date, plus a date and value pair for overtime.
 */
using System;

namespace Shared.Storage.Reporting.ReportQueries.GroupReportByTime
{
    public class GroupByTimeReportResult
    {
        public string Key { get; set; }
        public string Name { get; set; }

        public ByTimeDetailResult[] ByTimeDetails { get; set; }
    }

    public class ByTimeDetailResult
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Computed in GetAsync as summed seconds divided by 3600.
        /// </summary>
        public double TotalHours { get; set; }
    }

    public class OvertimeByDateResult
    {
        public DateTime Date { get; set; }
        public double Value { get; set; }
    }
}
