/*
 * Holds one change set for the category report: the report timestamp it was built from, plus the
 * categories and category groups to create, update and delete. Categories are deleted by integer
 * ID and groups by their formatted key string.
 */
namespace Shared.Storage.Reporting.CategoryReporting
{
	public class CategoryReportUpdate
	{
		/// <summary>
		/// The report timestamp at the time the diff was built. It can be null when no report was
		/// known.
		/// </summary>
		public RandomSequence Timestamp { get; }

		public ReportCategory[] CreateCategories { get; }
		public ReportCategory[] UpdateCategories { get; }
		public int[] DeleteCategories { get; }
		public ReportCategoryGroup[] CreateCategoryGroups { get; }
		public ReportCategoryGroup[] UpdateCategoryGroups { get; }
		public string[] DeleteCategoryGroups { get; }

		public CategoryReportUpdate(
			RandomSequence timestamp,

			ReportCategory[] createCategories,
			ReportCategory[] updateCategories,
			int[] deleteCategories,

			ReportCategoryGroup[] createCategoryGroups,
			ReportCategoryGroup[] updateCategoryGroups,
			string[] deleteCategoryGroups)
		{
			Timestamp = timestamp;

			CreateCategories = createCategories;
			UpdateCategories = updateCategories;
			DeleteCategories = deleteCategories;

			CreateCategoryGroups = createCategoryGroups;
			UpdateCategoryGroups = updateCategoryGroups;
			DeleteCategoryGroups = deleteCategoryGroups;
		}
	}
}
