/*
 * Carries the parameters of a group report bucketed by time periods, which is the input to
 * GroupReportByTimeReports.GetAsync. Unlike the by-hours query, both dates may be null and the
 * properties are get-only, so they cannot be reassigned after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.GroupReportByTime
{
    public class GetGroupReportByTimeQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public Date? FromDate { get; }
        public Date? ToDate { get; }
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }
        public GroupByTime GroupBy { get; }
        public string[] GroupKeys { get; }
        public CommonReportQuery ReportQuery { get; }

        public GetGroupReportByTimeQuery(
            Date? fromDate, 
            Date? toDate, 
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            GroupByTime groupBy,
            IEnumerable<string> groupKeys, 
            CommonReportQuery reportQuery)
        {
            // When FromDate or ToDate is null, GetAsync takes the range from the earliest or
            // latest period that has data.
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            GroupBy = groupBy;
            GroupKeys = groupKeys.ToArray();
            ReportQuery = reportQuery;

            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }
    }
}
