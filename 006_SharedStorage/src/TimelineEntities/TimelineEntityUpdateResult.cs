/*
 * Outcome codes for a timeline entity update, where zero means success.
 */
namespace Shared.Storage.TimelineEntities
{
    public enum TimelineEntityUpdateResult { Success = 0, MergeRequired, EntityAlreadyExists, EntityNotFound, EntityOutOfRange }
}
