/*
 * Holds the parameters of a group report split by hours: a date range, day-of-week and hour-of-day
 * filters, a grouping unit, the group keys and the shared report settings. All values are set once
 * in the constructor, which then runs AssertHourOfDay and AssertDaysOfWeek on the finished object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.GroupReportByHours
{
    public class GetGroupReportByHoursQuery : IHourOfDayQuery, IDayOfWeekQuery
    {
        public Date FromDate { get; private set; }
        public Date ToDate { get; private set; }
        public DayOfWeek[] DaysOfWeek { get; private set; }
        public int[] HoursOfDay { get; private set; }
        public GroupByUnit GroupBy { get; private set; }
        public string[] GroupKeys { get; private set; }
        public CommonReportQuery ReportQuery { get; private set; }

        public GetGroupReportByHoursQuery(
            Date fromDate, 
            Date toDate,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            GroupByUnit groupBy, 
            IEnumerable<string> groupKeys, 
            CommonReportQuery reportQuery)
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            GroupBy = groupBy;
            // The keys are copied into an array, so later changes to the caller's sequence do not
            // reach the query, and a null sequence makes ToArray throw. The day and hour arrays
            // above are kept as given, not copied.
            GroupKeys = groupKeys.ToArray();
            ReportQuery = reportQuery;

            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }
    }

}
