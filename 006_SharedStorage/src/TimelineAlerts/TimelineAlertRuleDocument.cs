/*
 * Flat, immutable form of an alert rule that holds the key fields of TimelineAlertKeyDto next to
 * the limit, notify and metadata fields of TimelineAlertRuleDto. One constructor copies these
 * fields out of a rule DTO, and Newtonsoft.Json uses the other. SetMetadata produces a copy with a
 * new id, timestamp and update time and keeps every other field.
 */
using Newtonsoft.Json;
using System;

namespace Shared.Storage.TimelineAlerts
{
    public class TimelineAlertRuleDocument
    {
        public int TimelineAlertId { get; }

        public string TimelineKey { get; }

        public string TimelineType { get; }

        public string DefaultColor { get; }

        public string DefaultDisplayName { get; }

        public string GroupKey { get; }

        public string GroupListKey { get; }

        public long LimitSeconds { get; }

        /// <summary>
        /// Null when no in-advance limit is set; it is copied as-is in every constructor, with no
        /// default put in its place.
        /// </summary>
        public long? InAdvanceNotifyLimitSeconds { get; }

        public bool Notify { get; }

        public string Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }

        /// <summary>
        /// SetMetadata binds to these parameters by name, so renaming one means updating that call
        /// as well as keeping it matched to its property for JSON.
        /// </summary>
        [JsonConstructor]
        public TimelineAlertRuleDocument(
            int timelineAlertId,
            string timelineKey,
            string timelineType,
            string defaultColor,
            string defaultDisplayName,
            string groupKey,
            string groupListKey,
            long limitSeconds,
            long? inAdvanceNotifyLimitSeconds,
            bool notify,
            string timestamp,
            DateTime updatedUtcTime)
        {
            this.TimelineAlertId = timelineAlertId;
            this.TimelineKey = timelineKey;
            this.TimelineType = timelineType;
            this.DefaultColor = defaultColor;
            this.DefaultDisplayName = defaultDisplayName;
            this.GroupKey = groupKey;
            this.GroupListKey = groupListKey;
            this.LimitSeconds = limitSeconds;
            this.InAdvanceNotifyLimitSeconds = inAdvanceNotifyLimitSeconds;
            this.Notify = notify;
            this.Timestamp = timestamp;
            this.UpdatedUtcTime = updatedUtcTime;
        }

        /// <summary>
        /// Reads each key field through timelineAlertRule.Key, so both the rule and its Key must be
        /// non-null, or a NullReferenceException is thrown.
        /// </summary>
        public TimelineAlertRuleDocument(TimelineAlertRuleDto timelineAlertRule)
        {
            this.TimelineAlertId = timelineAlertRule.Key.TimelineAlertId;
            this.TimelineKey = timelineAlertRule.Key.TimelineKey;
            this.TimelineType = timelineAlertRule.Key.TimelineType;
            this.DefaultColor = timelineAlertRule.Key.DefaultColor;
            this.DefaultDisplayName = timelineAlertRule.Key.DefaultDisplayName;
            this.GroupKey = timelineAlertRule.Key.GroupKey;
            this.GroupListKey = timelineAlertRule.Key.GroupListKey;
            this.LimitSeconds = timelineAlertRule.LimitSeconds;
            this.InAdvanceNotifyLimitSeconds = timelineAlertRule.InAdvanceNotifyLimitSeconds;
            this.Notify = timelineAlertRule.Notify;
            this.Timestamp = timelineAlertRule.Timestamp;
            this.UpdatedUtcTime = timelineAlertRule.UpdatedUtcTime;
        }

        /// <summary>
        /// Replaces only the id, Timestamp and UpdatedUtcTime; the key, limit and notify fields
        /// come from this instance, which stays unchanged. For example, a document built from a
        /// rule whose key was made without an id (so id 0) can be given its stored id here.
        /// </summary>
        public TimelineAlertRuleDocument SetMetadata(int timelineAlertId, string timestamp, DateTime updatedUtcTime)
        {
            return new TimelineAlertRuleDocument(
                timelineAlertId: timelineAlertId,
                timelineKey: this.TimelineKey,
                timelineType: this.TimelineType,
                defaultColor: this.DefaultColor,
                defaultDisplayName: this.DefaultDisplayName,
                groupKey: this.GroupKey,
                groupListKey: this.GroupListKey,
                limitSeconds: this.LimitSeconds,
                inAdvanceNotifyLimitSeconds: this.InAdvanceNotifyLimitSeconds,
                notify: this.Notify,
                timestamp: timestamp,
                updatedUtcTime: updatedUtcTime);
        }
    }
}
