namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The activity part of one report update: activity rows and the time deltas they cause.
    /// </summary>
    public class ActivityReportUpdate
    {
        public ActivityReportActivity[] CreateActivities { get; set; }
        public ActivityReportActivity[] UpdateActivities { get; set; }
        public int[] DeleteActivityIds { get; set; }
        public ActivityReportTimeDelta[] GroupTimeDeltas { get; set; }
        public ActivityReportTimeDelta[] GroupListTimeDeltas { get; set; }
        public ActivityTimeTableDeltas ActivityTimeTableDeltas { get; set; }
    }
}
