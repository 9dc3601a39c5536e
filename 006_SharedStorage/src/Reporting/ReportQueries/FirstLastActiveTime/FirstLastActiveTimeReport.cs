/*
 * Finds the earliest and latest active time across a set of timelines. Both public entry points
 * load all timelines, turn the chosen ones (all of them, or those whose TimelineKey is in a given
 * list) into publish keys, and pass those to a shared private method that asks the activity report
 * database for one interval. An empty key set or a missing interval yields a result with both
 * times null.
 */
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ReportQueries.FirstLastActiveTime
{
	public class FirstLastActiveTimeReport
	{
		private readonly CommonReportingQueries _commonReportingQueries;
		private readonly IActivityReportDatabase _activityReportDatabase;

		public FirstLastActiveTimeReport(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
		{
			this._commonReportingQueries = commonReportingQueries;
			this._activityReportDatabase = activityReportDatabase;
		}

		public async Task<GetFirstLastActiveTime> GetAsync(CancellationToken cancellationToken)
		{
			var timelines = await this._commonReportingQueries.GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false);

			return await this.GetByTimelinePublishKeyAsync(timelines.Select(t => t.TimelinePublishKey).ToArray(), cancellationToken).ConfigureAwait(false);
		}

		public async Task<GetFirstLastActiveTime> GetByTimelinesAsync(string[] timelineKeys, CancellationToken cancellationToken)
		{
			var allTimelines = await this._commonReportingQueries.GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false);

			// Input keys are matched against TimelineKey, but the database is queried by
			// TimelinePublishKey; keys that match no timeline are dropped without error.
			var timelines = allTimelines.Where(x => timelineKeys.Contains(x.TimelineKey));

			return await this.GetByTimelinePublishKeyAsync(timelines.Select(t => t.TimelinePublishKey).ToArray(), cancellationToken).ConfigureAwait(false);
		}

		private async Task<GetFirstLastActiveTime> GetByTimelinePublishKeyAsync(string[] timelinePublishKeys, CancellationToken cancellationToken)
		{
			// Skips the database call when there is nothing to query and reports no activity
			// instead.
			if (!timelinePublishKeys.Any())
			{
				return new GetFirstLastActiveTime(null, null);
			}

			var interval = await this._activityReportDatabase.GetFirstLastActiveTimeAsync(timelinePublishKeys, cancellationToken).ConfigureAwait(false);

			// No interval from the database means no recorded activity for these timelines, which
			// is reported the same way as having no timelines.
			if (interval == null)
				return new GetFirstLastActiveTime(null, null);

			return new GetFirstLastActiveTime(interval.Start, interval.End);
		}
	}
}
