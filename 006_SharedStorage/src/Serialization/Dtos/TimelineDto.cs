/*
 * Builds a serializable summary of a Timeline, with a display name supplied by the caller.
 */
using System;
using Shared.Storage.Timelines;

namespace Shared.Storage.Serialization.Dtos
{
    public class TimelineDto
    {
        public string TimelineKey { get; set; }
        public string DisplayName { get; set; }
        public string SchemaName { get; set; }
        public bool IsPrimary { get; set; }
        public string LastPublicChangeId { get; set; }
        public string LastGarbageCollectedChangeId { get; set; }
        public bool PrivateChangesExist { get; set; }

        public static TimelineDto CreateFrom(Timeline timeline, string displayName)
        {
            // A timeline counts as primary when it has no private change log. The last public
            // change id is the end of the public log's committed range, or null if there is none.
            // The garbage-collected id is always null here, and private changes exist when the
            // private log has a committed range.
            return new TimelineDto
                   {
                       TimelineKey = timeline.TimelineKey,
                       DisplayName = displayName,
                       SchemaName = timeline.Schema.Type.Name,
                       IsPrimary = timeline.PrivateChangeLog == null,
                       LastPublicChangeId = timeline.PublicChangeLog.CommitedRange?.To?.Format(),
                       LastGarbageCollectedChangeId = null,
                       PrivateChangesExist = timeline.PrivateChangeLog?.CommitedRange != null
                   };
        }
    }
}
