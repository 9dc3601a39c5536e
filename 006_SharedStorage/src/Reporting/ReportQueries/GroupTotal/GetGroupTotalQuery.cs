using System;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.GroupTotal
{
    /// <summary>
    /// Total time of the query's group type, or of the given common groups only. A null date
    /// leaves that side open.
    /// </summary>
    public class GetGroupTotalQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public Date? FromDate { get; }
        public Date? ToDate { get; }
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }
        public int[] CommonGroupIds { get; }
        public CommonReportQuery ReportQuery { get; }

        public GetGroupTotalQuery(Date? fromDate, Date? toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] commonGroupIds, CommonReportQuery reportQuery)
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            CommonGroupIds = commonGroupIds;
            ReportQuery = reportQuery;

            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }
    }
}
