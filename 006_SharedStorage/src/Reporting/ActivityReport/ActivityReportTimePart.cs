using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The key of a time-table row apart from report and group: the hour, and the day of week in
    /// tables that keep one. Compared by value.
    /// </summary>
    public class ActivityReportTimePart : IEquatable<ActivityReportTimePart>
    {
        public DateTime Hour { get; }
        public int? DayOfWeek { get; }

        public ActivityReportTimePart(DateTime hour, int? dayOfWeek)
        {
            Hour = hour;
            DayOfWeek = dayOfWeek;
        }

        public bool Equals(ActivityReportTimePart other) => other != null && Hour == other.Hour && DayOfWeek == other.DayOfWeek;

        public override bool Equals(object obj) => Equals(obj as ActivityReportTimePart);

        public override int GetHashCode() => Hour.GetHashCode() * 397 ^ DayOfWeek.GetHashCode();
    }
}
