/*
 * Lazily yields a timeline's change logs in a fixed order: public first, then private, then each
 * undo change log. A null timeline yields nothing, and a null public or private log is skipped.
 */
using System.Collections.Generic;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Extends timeline classes with application level methods.
    /// </summary>
    public static class TimelineExtensions
    {
        /// <summary>
        /// Gets an enumerable of change logs.
        /// </summary>
        public static IEnumerable<ChangeLog> GetChangeLogs(this Timeline timeline)
        {
            if (timeline == null)
            {
                yield break;
            }

            if (timeline.PublicChangeLog != null)
            {
                yield return timeline.PublicChangeLog;
            }

            if (timeline.PrivateChangeLog != null)
            {
                yield return timeline.PrivateChangeLog;
            }

            foreach (var undoChangeLog in timeline.UndoChangeLogs)
            {
                yield return undoChangeLog;
            }
        }
    }
}
