/*
 * Describes one timeline save: the state before, the state after, and any change-log entries it
 * produced. It also records the point those entries continue from. The constructor checks that
 * these parts agree and throws otherwise.
 */
namespace Shared.Storage.Timelines
{
    using System;
    using System.Linq;

    using Finkit.ManicTime.Shared;
    using Shared.Storage.Timelines.ChangeLogs;

    public class TimelineSavedEvent
    {
        /// <summary>
        /// Before may be null, in which case the key comes from the after state.
        /// </summary>
        public string TimelineKey => TimelineBeforeSave?.TimelineKey ?? TimelineAfterSave.TimelineKey;
        public Timeline TimelineBeforeSave { get; }
        public Timeline TimelineAfterSave { get; }
        public Change[] NewChanges { get; }
        public RandomSequence NewChangesContinueFrom { get; }

        public TimelineSavedEvent(
            Timeline timelineBeforeSave,
            Timeline timelineAfterSave)
            : this(timelineBeforeSave, timelineAfterSave, new Change[] { }, null)
        {
        }

        public TimelineSavedEvent(
            Timeline timelineBeforeSave,
            Timeline timelineAfterSave,
            Change[] newChanges,
            RandomSequence newChangesContinueFrom)
        {
            // At least one of the before and after states must be given.
            if (timelineBeforeSave == null && timelineAfterSave == null)
            {
                throw new ArgumentNullException(nameof(timelineAfterSave));
            }

            // When both states are present, their timeline keys must match, and so must their
            // publish keys in the next check.
            if (timelineBeforeSave != null && timelineAfterSave != null
                                           && timelineAfterSave.TimelineKey !=
                                           timelineBeforeSave.TimelineKey)
            {
                throw new ArgumentException("Invalid timeline key.", nameof(timelineAfterSave));
            }

            if (timelineBeforeSave != null && timelineAfterSave != null
                                           && timelineAfterSave.PublishKey !=
                                           timelineBeforeSave.PublishKey)
            {
                throw new ArgumentException("Invalid publish key.", nameof(timelineAfterSave));
            }

            // The last new change must carry the after state's last change id, and new changes are
            // not allowed when there is no after state.
            if (newChanges.Any() && (timelineAfterSave == null || !Equals(newChanges.Last().ChangeId, timelineAfterSave.GetLastChangeId())))
            {
                throw new ArgumentException(
                    $"Invalid last change. Should be '{timelineAfterSave?.GetLastChangeId()}', but is '{newChanges.Last().ChangeId}'");
            }

            // A continuation point is only meaningful alongside new changes, so it must be null
            // when the list is empty.
            if (!newChanges.Any() && newChangesContinueFrom != null)
            {
                throw new ArgumentException("Should be null.", nameof(newChangesContinueFrom));
            }

            // The continuation sequence must be strictly below the first new change's sequence. If
            // the first change has sequence 10, a value of 9 passes and 10 throws.
            if (newChangesContinueFrom != null && newChangesContinueFrom.Sequence >= newChanges.First().ChangeId.Sequence)
            {
                throw new ArgumentException($"Sequence should be less than {newChanges.First().ChangeId.Sequence}, but is {newChangesContinueFrom.Sequence}.");
            }

            TimelineBeforeSave = timelineBeforeSave;
            TimelineAfterSave = timelineAfterSave;
            NewChanges = newChanges;
            NewChangesContinueFrom = newChangesContinueFrom;
        }
    }
}
