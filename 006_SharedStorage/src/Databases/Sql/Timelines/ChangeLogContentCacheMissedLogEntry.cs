/*
 * Records a content cache miss for one change log, together with the call stack at the moment the
 * entry was built.
 */
using System;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeLogContentCacheMissedLogEntry
    {
        public string ChangeLogKey { get; set; }
        public string Name { get; set; }
        public int? LastSequence { get; set; }
        public int? ContentId { get; set; }
        public string StackTrace { get; set; }

        public ChangeLogContentCacheMissedLogEntry(string changeLogKey, string name, int? lastSequence, int? contentId)
        {
            ChangeLogKey = changeLogKey;
            Name = name;
            LastSequence = lastSequence;
            ContentId = contentId;
            // Captured in the constructor, so the trace shows the code path that created the
            // entry.
            StackTrace = Environment.StackTrace;
        }
    }
}
