/*
 * Holds a single DiagnosticsReport, set once by the constructor and never changed.
 */
namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportLogEntry
    {
        public DiagnosticsReport Report { get; }

        public DiagnosticsReportLogEntry(DiagnosticsReport report)
        {
            Report = report;
        }
    }
}
