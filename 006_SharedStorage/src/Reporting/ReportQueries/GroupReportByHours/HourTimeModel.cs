/*
 * One report row: a name and its per-hour-of-day totals, in hours.
 */
namespace Shared.Storage.Reporting.ReportQueries.GroupReportByHours
{
	public class HourTimeModel
	{
		public string Name { get; set; }
		public double[] TotalHours { get; set; }
	}
}
