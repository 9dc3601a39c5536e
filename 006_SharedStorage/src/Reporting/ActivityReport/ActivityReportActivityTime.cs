using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Only the group and time of an activity.
    /// </summary>
    public class ActivityReportActivityTime
    {
        public int? GroupId { get; set; }
        public int? CommonGroupId { get; set; }
        public bool? IsActive { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
