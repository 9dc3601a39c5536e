/*
 * Holds a tag report's output: column values, grouped rows and a jagged array of totals in
 * seconds.
 */
using Shared.Storage.Reporting.ActivityReport;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
    public class TagReportResult
    {
        public object[] Columns { get; set; }
        public ActivityReportCommonGroupList[] Rows { get; set; }
        public long[][] TotalSeconds { get; set; }
    }
}
