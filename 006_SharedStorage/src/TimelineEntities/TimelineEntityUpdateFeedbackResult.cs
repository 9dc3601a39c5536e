/*
 * An update outcome plus the entity ids involved. When no ids are given, params makes
 * ConflictedEntityIds an empty array rather than null.
 */
namespace Shared.Storage.TimelineEntities
{
    public class TimelineEntityUpdateFeedbackResult
    {
        public TimelineEntityUpdateResult UpdateResult { get; }

        public int[] ConflictedEntityIds { get; }

        public TimelineEntityUpdateFeedbackResult(TimelineEntityUpdateResult updateResult, params int[] conflictedEntityIds)
        {
            this.UpdateResult = updateResult;
            this.ConflictedEntityIds = conflictedEntityIds;
        }
    }
}
