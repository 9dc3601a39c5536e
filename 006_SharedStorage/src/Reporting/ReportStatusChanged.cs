/*
 * Immutable status record published by ReportUpdateController; start and stop events carry neither
 * key nor exception, generator errors carry only the exception, and report errors carry both.
 */
using System;

namespace Shared.Storage.Reporting
{
    public class ReportStatusChanged
    {
        public ReportStatusChangeType ChangeType { get; }
        public IReportGenerator ReportGenerator { get; }
        public string TimelinePublishKey { get; }
        public Exception Exception { get; }


        public ReportStatusChanged
            ( ReportStatusChangeType changeType, IReportGenerator reportGenerator, string timelinePublishKey, Exception exception )
        {
            ChangeType = changeType;
            ReportGenerator = reportGenerator;
            TimelinePublishKey = timelinePublishKey;
            Exception = exception;
        }
    }
}
