/*
 * Report name and timestamp, both held as strings.
 */
using System.Diagnostics.CodeAnalysis;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
	public class CategoryReportDto
	{
		[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
		public string ReportName { get; set; }
		public string Timestamp { get; set; }
	}
}
