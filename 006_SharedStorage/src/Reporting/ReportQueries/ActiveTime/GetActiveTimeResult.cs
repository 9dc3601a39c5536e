/*
 * Holds an active-time report's date range and its groups, with the group sequence copied into an
 * array at construction.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    public class GetActiveTimeResult
    {
        public Date FromDate { get; }
        public Date ToDate { get; }
        public GetActiveTimeGroup[] Groups { get; }
        
        public GetActiveTimeResult(Date fromDate, Date toDate, IEnumerable<GetActiveTimeGroup> groups)
        {
            FromDate = fromDate;
            ToDate = toDate;
            Groups = groups.ToArray();
        }
    }
}
