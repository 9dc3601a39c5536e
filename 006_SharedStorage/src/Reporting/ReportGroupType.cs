namespace Shared.Storage.Reporting
{
	/// <summary>
	/// What kind of timeline a report group comes from.
	/// </summary>
	public enum ReportGroupType
	{
		Unknown = 0,
		Application = 1,
		Document = 2,
		WebSite = 3,
		ComputerUsage = 4,
		Tag = 5
	}
}
