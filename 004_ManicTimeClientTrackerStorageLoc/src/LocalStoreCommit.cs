namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// What one commit wrote to a timeline: the activities it deleted and the ones it created or
    /// changed, as they now stand.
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
