/*
 * Day and hour filters for activity rows: both pass the activity's start time, through StartHour,
 * to the query's own check.
 */
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.ReportQueries.Usage;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
	public partial class ActivityReader
	{
		/// <summary>
		/// An activity counts on the day and hour it starts in.
		/// </summary>
		private static bool IsWithinDayOfWeek(ActivityReportActivity activity, UsageSingleGetDetailsQuery query, int shiftDayStart)
		{
			return query.IsWithinDayOfWeek(activity.StartTime.DateTime.StartHour(), shiftDayStart);
		}

		/// <summary>
		/// No day-start shift is passed here, unlike the day filter, so the query's hour check
		/// works from the start hour alone.
		/// </summary>
		private static bool IsWithinHourOfDay(ActivityReportActivity activity, UsageSingleGetDetailsQuery query)
		{
			return query.IsWithinHourOfDay(activity.StartTime.DateTime.StartHour());
		}
	}
}
