using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// A time-table row key within one report. Compared by value.
    /// </summary>
    public class ActivityReportTimeKey : IEquatable<ActivityReportTimeKey>
    {
        public ActivityReportTimePart TimePart { get; }
        public int CommonId { get; }

        public ActivityReportTimeKey(ActivityReportTimePart timePart, int commonId)
        {
            TimePart = timePart;
            CommonId = commonId;
        }

        public bool Equals(ActivityReportTimeKey other) => other != null && CommonId == other.CommonId && TimePart.Equals(other.TimePart);

        public override bool Equals(object obj) => Equals(obj as ActivityReportTimeKey);

        /// <summary>
        /// Uses the same two fields as Equals, so equal keys get equal hashes. The factor 397
        /// spreads the time part's hash before the common id is mixed in.
        /// </summary>
        public override int GetHashCode() => TimePart.GetHashCode() * 397 ^ CommonId;
    }
}
