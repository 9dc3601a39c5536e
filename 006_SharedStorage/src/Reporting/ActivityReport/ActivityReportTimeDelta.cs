using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Seconds to add to (or, when negative, take from) one group's time in one hour.
    /// </summary>
    public class ActivityReportTimeDelta
    {
        public ActivityReportCommonKey CommonKey { get; }
        public DateTime Hour { get; }
        public int DeltaSeconds { get; }

        public ActivityReportTimeDelta(ActivityReportCommonKey commonKey, DateTime hour, int deltaSeconds)
        {
            CommonKey = commonKey;
            Hour = hour;
            DeltaSeconds = deltaSeconds;
        }
    }
}
