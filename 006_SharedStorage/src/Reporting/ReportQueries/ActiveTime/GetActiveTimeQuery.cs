/*
 * Holds the parameters of an active-time report: date range, weekday and hour filters, grouping
 * unit, common report query and optional tag-combination filter. The constructor validates the
 * weekday and hour filters through the IHourOfDayQuery and IDayOfWeekQuery interfaces.
 */
using System;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    public class GetActiveTimeQuery : IHourOfDayQuery, IDayOfWeekQuery
    {
        public Date FromDate { get; }
        public Date ToDate { get; }
        public DayOfWeek[] DaysOfWeek { get; }
        public Int32[] HoursOfDay { get; }
        public GroupByUnit GroupBy { get; }
        public CommonReportQuery ReportQuery { get; }
        public String[] ActiveTagCombinations { get; }
        public Boolean InverseActiveTagCombinations { get; }

        public GetActiveTimeQuery(
            Date fromDate,
            Date toDate,
            DayOfWeek[] daysOfWeek,
            Int32[] hoursOfDay,
            GroupByUnit groupBy,
            CommonReportQuery reportQuery,
            String[] activeTagCombinations = null,
            Boolean inverseActiveTagCombinations = false
        )
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            GroupBy = groupBy;
            ReportQuery = reportQuery;
            // The assertions run on this object after DaysOfWeek and HoursOfDay are assigned, so
            // they see the values given. The tag-combination arguments are not checked.
            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
            // Defaults to null, and InverseActiveTagCombinations defaults to false.
            ActiveTagCombinations = activeTagCombinations;
            InverseActiveTagCombinations = inverseActiveTagCombinations;
        }
    }
}
