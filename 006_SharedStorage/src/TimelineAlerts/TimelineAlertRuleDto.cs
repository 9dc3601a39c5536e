/*
 * Immutable alert rule: a TimelineAlertKeyDto plus a time limit, an optional in-advance notice
 * limit and a notify flag, along with a timestamp and an update time. The short constructor is for
 * rules that have no metadata yet. Update swaps in new settings and keeps the key and the
 * metadata.
 */
using Newtonsoft.Json;
using System;

namespace Shared.Storage.TimelineAlerts
{
    public class TimelineAlertRuleDto
    {
        public TimelineAlertKeyDto Key { get; }

        public long LimitSeconds { get; }

        public long? InAdvanceNotifyLimitSeconds { get; }

        public bool Notify { get; }

        public string Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }

        [JsonConstructor]
        public TimelineAlertRuleDto(
            TimelineAlertKeyDto key,
            long limitSeconds,
            long? inAdvanceNotifyLimitSeconds,
            bool notify,
            string timestamp,
            DateTime updatedUtcTime)
        {
            this.Key = key;
            this.LimitSeconds = limitSeconds;
            this.InAdvanceNotifyLimitSeconds = inAdvanceNotifyLimitSeconds;
            this.Notify = notify;
            this.Timestamp = timestamp;
            this.UpdatedUtcTime = updatedUtcTime;
        }

        /// <summary>
        /// Leaves Timestamp null and UpdatedUtcTime at default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        public TimelineAlertRuleDto(
            TimelineAlertKeyDto key,
            long limitSeconds,
            long? inAdvanceNotifyLimitSeconds,
            bool notify)
        {
            this.Key = key;
            this.LimitSeconds = limitSeconds;
            this.InAdvanceNotifyLimitSeconds = inAdvanceNotifyLimitSeconds;
            this.Notify = notify;
        }

        /// <summary>
        /// Returns a new rule. The current Timestamp and UpdatedUtcTime are carried over, not
        /// refreshed, and the new rule shares this rule's Key instance.
        /// </summary>
        public TimelineAlertRuleDto Update(long limitSeconds, long? inAdvanceNotifyLimitSeconds, bool notify)
        {
            return new TimelineAlertRuleDto(
                key: this.Key,
                limitSeconds: limitSeconds,
                inAdvanceNotifyLimitSeconds: inAdvanceNotifyLimitSeconds,
                notify: notify,
                timestamp: this.Timestamp,
                updatedUtcTime: this.UpdatedUtcTime);
        }
    }
}
