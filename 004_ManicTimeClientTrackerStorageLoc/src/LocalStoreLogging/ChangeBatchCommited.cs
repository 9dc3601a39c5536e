/*
 * Log entry for a committed change batch. It copies the timeline key, the change ids before and
 * after the update, the last entity id and the changes from a
 * LocalStoreChangeGeneratorTimelineState.
 */
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class ChangeBatchCommited
    {
        public string TimelineKey { get; set; }
        public RandomSequence LastChangeIdBeforeUpdate { get; set; }
        public RandomSequence LastChangeIdAfterUpdate { get; set; }
        public int LastEntityIdAfterUpdate { get; set; }
        public Change[] Changes { get; set; }

        /// <summary>
        /// Only references are copied, so Changes is the same array the state holds and is not a
        /// clone.
        /// </summary>
        public ChangeBatchCommited(LocalStoreChangeGeneratorTimelineState state)
        {
            TimelineKey = state.TimelineKey;
            LastChangeIdBeforeUpdate = state.LastChangeIdBeforeUpdate;
            LastChangeIdAfterUpdate = state.LastChangeIdAfterUpdate;
            LastEntityIdAfterUpdate = state.LastEntityIdAfterUpdate;
            Changes = state.Changes;
        }
    }
}
