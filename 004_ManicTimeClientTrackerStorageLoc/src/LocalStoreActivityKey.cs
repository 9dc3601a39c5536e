namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// An activity of a timeline type, by its entity id.
    /// </summary>
    public class LocalStoreActivityKey
    {
        public LocalStoreActivityKey(string timelineType, int activityId)
        {
            TimelineType = timelineType;
            ActivityId = activityId;
        }

        public string TimelineType { get; }

        public int ActivityId { get; }
    }
}
