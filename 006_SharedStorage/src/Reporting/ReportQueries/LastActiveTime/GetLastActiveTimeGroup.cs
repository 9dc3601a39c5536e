/*
 * Immutable value holding a group's identity and its optional first and last active times, with
 * value equality over all four fields so instances can be compared or used as dictionary and set
 * keys; ToString joins the fields with semicolons.
 */
using System;

namespace Shared.Storage.Reporting.ReportQueries.LastActiveTime
{
    public class GetLastActiveTimeGroup
    {
        public string GroupId { get; }
        public string GroupName { get; }
        public DateTime? FirstActiveTime { get; }
        public DateTime? LastActiveTime { get; }

        public GetLastActiveTimeGroup(string groupId, string groupName, DateTime? firstActiveTime, DateTime? lastActiveTime)
        {
            GroupId = groupId;
            GroupName = groupName;
            FirstActiveTime = firstActiveTime;
            LastActiveTime = lastActiveTime;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GetLastActiveTimeGroup);
        }

        public override int GetHashCode()
        {
            // Folds the field hashes in order: each step multiplies the running value by 397 and
            // XORs the next field's hash, with a null name or time contributing 0.
            return ((GroupId.GetHashCode() * 397 ^ (GroupName?.GetHashCode() ?? 0)) * 397 ^ (FirstActiveTime?.GetHashCode() ?? 0)) * 397 ^ (LastActiveTime?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return string.Format("{0}; {1}; {2}; {3}", GroupId, GroupName, FirstActiveTime, LastActiveTime);
        }

        protected bool Equals(GetLastActiveTimeGroup other)
        {
            return other != null
                && GroupId == other.GroupId
                && string.Equals(GroupName, other.GroupName)
                && Equals(FirstActiveTime, other.FirstActiveTime)
                && Equals(LastActiveTime, other.LastActiveTime);
        }
    }
}
