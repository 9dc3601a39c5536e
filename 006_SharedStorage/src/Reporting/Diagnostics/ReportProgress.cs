/*
 * Summarizes one report's progress from its per-timeline entries: the overall percentage and
 * whether everything finished without errors.
 */
using System;


using System.Linq;


namespace Shared.Storage.Reporting.Diagnostics
{
	public class ReportProgress
	{
		public string ReportName { get; private set; }
		public Exception Exception { get; private set; }
		public TimelineReportProgress[] Timelines { get; private set; }
		public int ProgressPercentage { get; private set; }
		public bool UpToDate { get; private set; }

		public ReportProgress(string reportName, Exception exception, TimelineReportProgress[] timelines)
		{
			ReportName = reportName;
			Exception = exception;
			Timelines = timelines;

			// Floors the mean of the timeline percentages, e.g. 100 and 51 give 75; with no
			// timelines the report counts as complete.
			ProgressPercentage = timelines.Any() ? (int)Math.Floor(timelines.Average(t => t.ProgressPercentage)) : 100;

			UpToDate = Exception == null && Timelines.All(t => t.ProgressPercentage == 100 && t.Exception == null);
		}
	}
}
