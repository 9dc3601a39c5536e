/*
 * View-model shapes pairing the hours to display with named rows of per-hour totals.
 */
namespace Shared.Storage.Reporting.ReportQueries.GroupReportByHours
{
	public class ByHoursViewModel
	{
		public int[] DisplayHours { get; set; }
		public HoursViewModel[] ByHours { get; set; }
	}

	public class HoursViewModel
	{
		public string Name { get; set; }
		public double[] TotalHours { get; set; }
	}
}
