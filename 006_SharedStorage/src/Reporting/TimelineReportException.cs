/*
 * Carries the failing TimelineReportUpdater, so ReportUpdater can record the error under its
 * publish key.
 */
using System;

namespace Shared.Storage.Reporting
{
	public class TimelineReportException : Exception
	{
		public TimelineReportUpdater ReportUpdater { get; set; }

		public TimelineReportException(TimelineReportUpdater reportUpdater, string message, Exception innerException) : base(message, innerException)
		{
			ReportUpdater = reportUpdater;
		}
	}
}
