/*
 * Pairs a change log with a content size; both are fixed at construction and exposed read-only.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class SqlChangeLog
    {
        public ChangeLog ChangeLog { get; }
        public int ContentSize { get; }

        public SqlChangeLog(ChangeLog changeLog, int contentSize)
        {
            ChangeLog = changeLog;
            ContentSize = contentSize;
        }
    }
}
