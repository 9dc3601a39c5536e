/*
 * Computes one timeline's progress for a report from its last change sequence and the report's
 * subscription position.
 */
using System;


using Shared.Storage.Reporting.CommonQueries;


namespace Shared.Storage.Reporting.Diagnostics
{
	public class TimelineReportProgress
	{
		public CommonReportTimeline Timeline { get; private set; }
		public Exception Exception { get; private set; }
		public int ProgressPercentage { get; private set; }
		

		public TimelineReportProgress(CommonReportTimeline timeline, Exception exception, bool generatorFinished, int? timelineLastChangeId, int reportSubscriptionPosition)
		{
			Timeline = timeline;
			Exception = exception;

			// A missing change id, or a finished or caught-up case without an error, gives 100;
			// otherwise position over last change is floored and capped, e.g. 45 of 60 gives 75.
			ProgressPercentage = timelineLastChangeId.HasValue
				? Exception == null && (generatorFinished || timelineLastChangeId == reportSubscriptionPosition)
					? 100
					: Math.Min(100, (int) Math.Floor(100M * reportSubscriptionPosition / timelineLastChangeId.Value))
				: 100;
		}
	}
}
