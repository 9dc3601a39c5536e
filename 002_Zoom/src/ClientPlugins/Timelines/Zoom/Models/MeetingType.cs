namespace ClientPlugins.Timelines.Zoom.Models
{
    /// <summary>
    /// A meeting's "type" as Zoom's API gives it.
    /// </summary>
    public enum MeetingType
    {
        Instant = 1,
        Scheduled = 2,
        RecurringNoFixedTime = 3,
        RecurringFixedTime = 8
    }
}
