/*
 * Flattens a ChangeLog into strings: its key, the formatted continuation point and the two ends of
 * its committed range.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportChangeLog
    {
        public string ChangeLogKey { get; }

        public string ContinuesFrom { get; }

        public string CommitedFrom { get; }

        public string CommitedTo { get; }

        private DiagnosticsReportChangeLog(ChangeLog changeLog)
        {
            ChangeLogKey = changeLog.ChangeLogKey;
            ContinuesFrom = changeLog.ContinuesFrom?.Format();
            // A missing committed range sets both CommitedFrom and CommitedTo to null.
            CommitedFrom = changeLog.CommitedRange?.From.Format();
            CommitedTo = changeLog.CommitedRange?.To.Format();
        }

        public static DiagnosticsReportChangeLog Create(ChangeLog changeLog)
        {
            // Null input maps to null, so callers can pass optional change logs straight through.
            if (changeLog != null)
                return new DiagnosticsReportChangeLog(changeLog);
            return null;
        }
    }
}
