using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Groups (or group lists) of the same type and key hash share one common id across all
    /// reports. Compared by value.
    /// </summary>
    public class ActivityReportCommonKey : IEquatable<ActivityReportCommonKey>
    {
        public byte ReportGroupType { get; }
        public string KeyHash { get; }

        public ActivityReportCommonKey(byte reportGroupType, string keyHash)
        {
            ReportGroupType = reportGroupType;
            KeyHash = keyHash;
        }

        public ActivityReportCommonKey(ReportGroup group) : this(group.ReportGroupType, group.KeyHash)
        {
        }

        public ActivityReportCommonKey(ReportGroupList groupList) : this(groupList.ReportGroupType, groupList.KeyHash)
        {
        }

        public bool Equals(ActivityReportCommonKey other) => other != null && ReportGroupType == other.ReportGroupType && KeyHash == other.KeyHash;

        public override bool Equals(object obj) => Equals(obj as ActivityReportCommonKey);

        public override int GetHashCode() => ReportGroupType * 397 ^ (KeyHash?.GetHashCode() ?? 0);
    }
}
