using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportActivityWithTimelinePublishKey
    {
        public string TimelinePublishKey { get; set; }
        public ActivityReportActivity ActivityReportActivity { get; set; }

        /// <summary>
        /// Both times read through ActivityReportActivity, so they throw while it is unset.
        /// </summary>
        public DateTimeOffset StartTime => ActivityReportActivity.StartTime;
        public DateTimeOffset EndTime => ActivityReportActivity.EndTime;
    }
}
