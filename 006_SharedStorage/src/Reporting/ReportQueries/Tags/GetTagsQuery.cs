/*
 * Carries the parameters of a tag report as read-only properties: a date range, day-of-week and
 * hour-of-day filters, start tags, a totaling mode, a label filter and the shared report query.
 * The constructor stores each argument as given and then checks the hour and day filters.
 */
using System;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
    public class GetTagsQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public Date FromDate { get; }
        public Date ToDate { get; }
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }
        public string StartTags { get; }
        public TagReportTotalBy TotalBy { get; }
        public CommonReportQuery ReportQuery { get; }
        public TagLabelFilter TagLabelFilter { get; }

        public GetTagsQuery(Date fromDate, Date toDate,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay,
            string startTags, TagReportTotalBy totalBy,
            TagLabelFilter tagLabelFilter,
            CommonReportQuery reportQuery)
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            StartTags = startTags;
            TotalBy = totalBy;
            ReportQuery = reportQuery;
            TagLabelFilter = tagLabelFilter;

            // The checks run only after every property is assigned, so the helpers, called through
            // the implemented interfaces, see the final values.
            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }
    }
}
