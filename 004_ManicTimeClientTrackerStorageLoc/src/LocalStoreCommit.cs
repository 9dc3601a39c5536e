namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// What one commit wrote to a timeline: the activities it ended and the ones it created or
    /// changed.
    /// </summary>
    public class LocalStoreCommit
    {
        public LocalStoreCommit(string timelineKey, LocalStoreActivityKey[] endedActivityKeys, LocalStoreActivity[] updatedActivities)
        {
            TimelineKey = timelineKey;
            EndedActivityKeys = endedActivityKeys;
            UpdatedActivities = updatedActivities;
        }

        public string TimelineKey { get; }

        public LocalStoreActivityKey[] EndedActivityKeys { get; }

        public LocalStoreActivity[] UpdatedActivities { get; }
    }
}
