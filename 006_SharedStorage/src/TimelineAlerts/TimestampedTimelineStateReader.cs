/*
 * Reads a timeline's state for a range so that it is consistent with one report timestamp. The
 * report is fetched before and after the activity read. If the two timestamps match, the data is
 * accepted; otherwise the read is retried, up to three attempts. Without a prior state all
 * activities in the range are read. With a prior state, only updates since that state's
 * subscription position are read and merged by Update.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Intervals;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineAlerts
{
	public class TimestampedTimelineStateReader
	{
		private readonly IActivityReader _activityReader;
		private readonly ReportService _reportService;
		private readonly string ReportName = ReportNames.Get<ActivityReportGenerator>();

		public TimestampedTimelineStateReader(IActivityReader activityReader, ReportService reportService)
		{
			_activityReader = activityReader;
			_reportService = reportService;
		}

		public async Task<TimestampedTimelineState> GetTimelineStateAsync(Timeline timeline, Interval<DateTime> range,
			TimestampedTimelineState timelineState, bool getAllFolders, CancellationToken cancellationToken)
		{
			// Need to detect if the state changed from the start of the query until the end
			for (var retries = 0; retries < 3; retries++)
			{
				// Checked on every attempt. A null timeline, or one with no change id, yields
				// NoResult.
				if (timeline?.GetLastChangeId() == null)
				{
					return TimestampedTimelineState.NoResult;
				}

				var startReport = await _reportService.GetReportAsync(ReportName, timeline.PublishKey, cancellationToken).ConfigureAwait(false);

				if (startReport == null)
				{
					return TimestampedTimelineState.NoResult;
				}

				ActivityReaderResult timelineActivities = null;
				ActivityUpdateResult timelineUpdates = null;

				if (timelineState == null)
				{
					timelineActivities = await _activityReader.GetActivitiesAsync(timeline, range.Start, range.End, getAllFolders, cancellationToken).ConfigureAwait(false);
				}
				else
				{
					timelineUpdates = await _activityReader.GetUpdatesAsync(timeline, startReport, range.Start, range.End, getAllFolders, timelineState.SubscriptionPosition, cancellationToken).ConfigureAwait(false);
				}

				var endReport = await _reportService.GetReportAsync(ReportName, timeline.PublishKey, cancellationToken).ConfigureAwait(false);

				// object.Equals handles nulls, so a missing end report counts as a change and
				// triggers another attempt.
				if (Equals(startReport.Timestamp, endReport?.Timestamp))
				{
					// The start report's position is stored because the data was read against that
					// report. Update throws if range differs from the prior state's range.
					return timelineState?.Update(range, timelineUpdates, startReport.SubscriptionPosition) ??
							 new TimestampedTimelineState(range, timelineActivities, startReport.SubscriptionPosition);
				}
			}

			// After three mismatched attempts the caller gets NoResult, not the prior state.
			return TimestampedTimelineState.NoResult;
		}
	}
}
