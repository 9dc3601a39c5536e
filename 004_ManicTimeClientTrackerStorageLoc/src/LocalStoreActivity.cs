using System;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// An activity as a commit left it.
    /// </summary>
    public class LocalStoreActivity
    {
        /// <summary>
        /// Values are kept as given; nothing here checks that EndTime is after StartTime or that
        /// the strings are set.
        /// </summary>
        public LocalStoreActivity(int activityId, string timelineType, string groupKey, string displayName, DateTimeOffset startTime, DateTimeOffset endTime)
        {
            ActivityId = activityId;
            TimelineType = timelineType;
            GroupKey = groupKey;
            DisplayName = displayName;
            StartTime = startTime;
            EndTime = endTime;
        }

        public int ActivityId { get; }

        public string TimelineType { get; }

        public string GroupKey { get; }

        public string DisplayName { get; }

        public DateTimeOffset StartTime { get; }

        public DateTimeOffset EndTime { get; }
    }
}
