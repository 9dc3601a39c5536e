namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public static class ActivityReportTimeTableRules
    {
        public static readonly ActivityReportTimeTableRule Day = new ActivityReportTimeTableRule(ActivityReportTimeGrouping.Day);

        public static readonly ActivityReportTimeTableRule Year = new ActivityReportTimeTableRule(ActivityReportTimeGrouping.Year);

        /// <summary>
        /// Every time table a group time is written to.
        /// </summary>
        public static readonly ActivityReportTimeTableRule[] All = { Day, Year };
    }
}
