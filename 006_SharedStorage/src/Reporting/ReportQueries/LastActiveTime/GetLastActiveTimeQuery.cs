/*
 * Immutable parameter bundle for a last-active-time query: a grouping unit, the common report
 * query, and an optional tag-combination list with a flag to invert it, which default to null and
 * false.
 */
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.LastActiveTime
{
    public class GetLastActiveTimeQuery
    {
        public GroupByUnit GroupBy { get; }
        public CommonReportQuery ReportQuery { get; }
        public string[] ActiveTagCombinations { get; }
        public bool InverseActiveTagCombinations { get; }

        public GetLastActiveTimeQuery(GroupByUnit groupBy, CommonReportQuery reportQuery, string[] activeTagCombinations = null, bool inverseActiveTagCombinations = false)
        {
            GroupBy = groupBy;
            ReportQuery = reportQuery;
            ActiveTagCombinations = activeTagCombinations;
            InverseActiveTagCombinations = inverseActiveTagCombinations;
        }
    }
}
