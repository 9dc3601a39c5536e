/*
 * Immutable description of a timeline alert's key: the timeline key and type it targets, its
 * default color and display name, and its group and group list keys. The properties have no
 * setters, so Newtonsoft.Json rebuilds the object through the constructor marked for it. Code that
 * builds a key before an id exists uses the shorter constructor, then calls WithId to get a copy
 * that carries the id.
 */
using Newtonsoft.Json;

namespace Shared.Storage.TimelineAlerts
{
    public class TimelineAlertKeyDto
    {
        public int TimelineAlertId { get; }

        public string TimelineKey { get; }

        public string TimelineType { get; }

        public string DefaultColor { get; }

        public string DefaultDisplayName { get; }

        public string GroupKey { get; }

        public string GroupListKey { get; }

        /// <summary>
        /// Newtonsoft.Json uses this constructor when deserializing. Each parameter name has to
        /// match a property name (case aside) for its value to be bound.
        /// </summary>
        [JsonConstructor]
        public TimelineAlertKeyDto(
            int timelineAlertId,
            string timelineKey,
            string timelineType,
            string defaultColor,
            string defaultDisplayName,
            string groupKey,
            string groupListKey)
        {
            this.TimelineAlertId = timelineAlertId;
            this.TimelineKey = timelineKey;
            this.TimelineType = timelineType;
            this.DefaultColor = defaultColor;
            this.DefaultDisplayName = defaultDisplayName;
            this.GroupKey = groupKey;
            this.GroupListKey = groupListKey;
        }

        /// <summary>
        /// Leaves TimelineAlertId at 0, the int default, until WithId supplies an id.
        /// </summary>
        public TimelineAlertKeyDto(
            string timelineKey,
            string timelineType,
            string defaultColor,
            string defaultDisplayName,
            string groupKey,
            string groupListKey)
        {
            this.TimelineKey = timelineKey;
            this.TimelineType = timelineType;
            this.DefaultColor = defaultColor;
            this.DefaultDisplayName = defaultDisplayName;
            this.GroupKey = groupKey;
            this.GroupListKey = groupListKey;
        }

        /// <summary>
        /// Returns a new instance with every other field copied over; this instance is left
        /// unchanged.
        /// </summary>
        public TimelineAlertKeyDto WithId(int timelineAlertId)
        {
            return new TimelineAlertKeyDto(
                timelineAlertId,
                this.TimelineKey,
                this.TimelineType,
                this.DefaultColor,
                this.DefaultDisplayName,
                this.GroupKey,
                this.GroupListKey);
        }
    }
}
