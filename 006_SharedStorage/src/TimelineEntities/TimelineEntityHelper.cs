/*
 * Runs an entity update and turns its four known failure exceptions into
 * TimelineEntityUpdateResult values, so callers receive a result instead of an exception. Any
 * other exception, cancellation included, still propagates.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Storage.TimelineEntities
{
    static class TimelineEntityHelper
    {
        /// <summary>
        /// Returns Success only when the awaited action finishes without throwing.
        /// </summary>
        public static async Task<TimelineEntityUpdateResult> CreateTimelineEntityUpdateResult(Func<Task> timelineEntityUpdateAction)
        {
            // None of the four caught types derives from another, so their order does not affect
            // which branch runs. A catch for plain InvalidOperationException would have to come
            // after all of them.
            try
            {
                await timelineEntityUpdateAction.Invoke();
                return TimelineEntityUpdateResult.Success;
            }
            catch (TimelineEntityMergeRequiredException)
            {
                return TimelineEntityUpdateResult.MergeRequired;
            }
            catch (TimelineEntityOutOfRangeException)
            {
                return TimelineEntityUpdateResult.EntityOutOfRange;
            }
            catch (TimelineEntityAlreadyExistsException)
            {
                return TimelineEntityUpdateResult.EntityAlreadyExists;
            }
            catch (TimelineEntityNotFoundException)
            {
                return TimelineEntityUpdateResult.EntityNotFound;
            }
        }

        /// <summary>
        /// Same mapping as above, except that MergeRequired and EntityOutOfRange also carry the
        /// entity ids from their exceptions. For Success and the other two failures, params
        /// supplies an empty id array.
        /// </summary>
        public static async Task<TimelineEntityUpdateFeedbackResult> CreateTimelineEntityUpdateFeedbackResult(Func<Task> timelineEntityUpdateAction)
        {
            try
            {
                await timelineEntityUpdateAction.Invoke();
                return new TimelineEntityUpdateFeedbackResult(TimelineEntityUpdateResult.Success);
            }
            catch (TimelineEntityMergeRequiredException exception)
            {
                return new TimelineEntityUpdateFeedbackResult(TimelineEntityUpdateResult.MergeRequired, exception.DuplicateEntityIds);
            }
            catch (TimelineEntityOutOfRangeException exception)
            {
                return new TimelineEntityUpdateFeedbackResult(TimelineEntityUpdateResult.EntityOutOfRange, exception.OutOfRangeEntityIds);
            }
            catch (TimelineEntityAlreadyExistsException)
            {
                return new TimelineEntityUpdateFeedbackResult(TimelineEntityUpdateResult.EntityAlreadyExists);
            }
            catch (TimelineEntityNotFoundException)
            {
                return new TimelineEntityUpdateFeedbackResult(TimelineEntityUpdateResult.EntityNotFound);
            }
        }
    }
}
