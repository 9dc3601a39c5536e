/*
 * Record of a cache miss: the change log key, the cached and actual timestamps as strings, and the
 * stack trace captured at the point where the entry is constructed.
 */
using System;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeLogCacheMissedLogEntry
    {
        public string ChangeLogKey { get; set; }
        public string CachedTimestamp { get; set; }
        public string ActualTimestamp { get; set; }
        public string StackTrace { get; set; }

        public ChangeLogCacheMissedLogEntry(string changeLogKey, string cachedTimestamp, string actualTimestamp)
        {
            ChangeLogKey = changeLogKey;
            CachedTimestamp = cachedTimestamp;
            ActualTimestamp = actualTimestamp;
            StackTrace = Environment.StackTrace;
        }
    }
}
