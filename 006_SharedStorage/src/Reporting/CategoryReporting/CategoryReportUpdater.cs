/*
 * Keeps a database report of categories and category groups in step with the in-memory category
 * caches. UpdateAsync compares the caches with local mirrors of what the report holds, keyed by
 * category ID and by formatted group key, and sends only the differences as one
 * CategoryReportUpdate. The timestamp and mirrors are reloaded from the database when the
 * timestamp is unknown or was last checked over a minute ago. They are wiped when a write throws
 * or the report is deleted, so a later call starts again from the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Categories;
using Shared.Storage.Categories.Caching;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Reporting.CategoryReporting
{
	public class CategoryReportUpdater
	{
		private readonly ICategoryReportDatabase _categoryReportDatabase;
		private readonly CategoryCache _categoryCache;
		private readonly CategoryGroupCache _categoryGroupCache;

		/// <summary>
		/// Report timestamp as last read or written. Null means unknown or no report, which forces
		/// a database read on the next update.
		/// </summary>
		private RandomSequence _reportTimestamp;
		/// <summary>
		/// Mirrors of the report contents as last read or written, used to work out the create,
		/// update and delete lists.
		/// </summary>
		private Dictionary<int, ReportCategory> _reportCategoryCache;
		private Dictionary<string, ReportCategoryGroup> _reportCategoryGroupCache;

		/// <summary>
		/// Restarted on each database refresh, so while the timestamp is known it is rechecked at
		/// most once a minute.
		/// </summary>
		private readonly Stopwatch _reportRefreshStopwatch;

		public CategoryReportUpdater(
			ICategoryReportDatabase categoryReportDatabase,
			CategoryCache categoryCache,
			CategoryGroupCache categoryGroupCache)
		{
			_categoryReportDatabase = categoryReportDatabase;
			_categoryCache = categoryCache;
			_reportCategoryCache = new Dictionary<int, ReportCategory>();

			_categoryGroupCache = categoryGroupCache;
			_reportCategoryGroupCache = new Dictionary<string, ReportCategoryGroup>();

			_reportRefreshStopwatch = Stopwatch.StartNew();
		}

		public async Task UpdateAsync(CancellationToken cancellationToken)
		{
			using var task = Profiler.Task($"{nameof(CategoryReportUpdater)}.Update");

			Category[] categories = _categoryCache.Categories;
			CategoryGroup[] categoryGroups = _categoryGroupCache.CategoryGroups;

			// If a refresh finds a changed timestamp, it replaces both mirrors before the
			// comparison below.
			if (_reportTimestamp == null || _reportRefreshStopwatch.Elapsed > TimeSpan.FromMinutes(1))
				await RefreshReportTimestampFromDbAsync(cancellationToken).ConfigureAwait(false);

			// Skips the write when counts match and every current item has a mirrored entry with
			// an equal timestamp. Together these rule out additions, changes and removals.
			if (_reportTimestamp != null &&
				categories.Length == _reportCategoryCache.Count &&
				categories.All(c => Equals(c.Timestamp, _reportCategoryCache.GetValueOrDefault(c.CategoryId)?.Timestamp)) &&
				categoryGroups.Length == _reportCategoryGroupCache.Count &&
				categoryGroups.All(cg => Equals(cg.Timestamp, _reportCategoryGroupCache.GetValueOrDefault(cg.CategoryGroupKey.Format())?.Timestamp)))
			{
				return;
			}

			// Example: the mirror holds categories 1 and 2, and the cache holds 2 (with a new
			// timestamp) and 3. This gives create [3], update [2] and delete [1].
			ReportCategory[] createCategories = categories
				.Where(c => !_reportCategoryCache.ContainsKey(c.CategoryId)).Select(CreateReportCategory)
				.ToArray();

			ReportCategory[] updateCategories = categories
				.Select(c => new { Category = c, ReportCategory = _reportCategoryCache.GetValueOrDefault(c.CategoryId) })
				.Where(x => x.ReportCategory != null && !Equals(x.ReportCategory.Timestamp, x.Category.Timestamp))
				.Select(x => CreateReportCategory(x.Category))
				.ToArray();

			int[] deleteCategories = _reportCategoryCache.Values
				.Where(c1 => _categoryCache.Categories.All(c2 => c2.CategoryId != c1.CategoryId))
				.Select(u => u.CategoryId)
				.ToArray();

			// Groups are matched on CategoryGroupKey.Format(), the same string stored as
			// CategoryGroupId.
			ReportCategoryGroup[] createCategoryGroups = categoryGroups
				.Where(c => !_reportCategoryGroupCache.ContainsKey(c.CategoryGroupKey.Format())).Select(CreateReportCategoryGroup)
				.ToArray();

			ReportCategoryGroup[] updateCategoryGroups = categoryGroups
				.Select(cg => new { CategoryGroup = cg, ReportCategoryGroup = _reportCategoryGroupCache.GetValueOrDefault(cg.CategoryGroupKey.Format())})
				.Where(x => x.ReportCategoryGroup != null && !Equals(x.ReportCategoryGroup.Timestamp, x.CategoryGroup.Timestamp))
				.Select(x => CreateReportCategoryGroup(x.CategoryGroup))
				.ToArray();

			string[] deleteCategoryGroups = _reportCategoryGroupCache.Values
				.Where(rcg => _categoryGroupCache.CategoryGroups.All(cg => cg.CategoryGroupKey.Format() != rcg.CategoryGroupId))
				.Select(rcg => rcg.CategoryGroupId)
				.ToArray();

			var update = new CategoryReportUpdate(
				_reportTimestamp,

				createCategories,
				updateCategories,
				deleteCategories,

				createCategoryGroups,
				updateCategoryGroups,
				deleteCategoryGroups);

			try
			{
				// The database returns the new report timestamp. The mirrors are then rebuilt from
				// the same snapshots that produced the diff. ToDictionary throws on a duplicate
				// ID, which leads into the catch.
				_reportTimestamp = await _categoryReportDatabase.UpdateReportAsync(update, cancellationToken)
					.ConfigureAwait(false);

				_reportCategoryCache = categories.Select(CreateReportCategory)
					.ToDictionary(c => c.CategoryId);

				_reportCategoryGroupCache = categoryGroups.Select(CreateReportCategoryGroup)
					.ToDictionary(c => c.CategoryGroupId);
			}
			catch (Exception)
			{
				// After a failure the report state is unknown, so all state is reset and the next
				// call rereads the database before diffing.
				_reportTimestamp = null;
				_reportCategoryCache = new Dictionary<int, ReportCategory>();
				_reportCategoryGroupCache = new Dictionary<string, ReportCategoryGroup>();

				throw;
			}
		}
		
		public async Task DeleteAsync(CancellationToken cancellationToken)
		{
			using var task = Profiler.Task($"{nameof(CategoryReportUpdater)}.Delete");
			// Reads the timestamp from the database, not the cached field. If no report exists,
			// nothing is deleted.
			RandomSequence reportTimestamp = await _categoryReportDatabase.GetReportTimestampAsync(cancellationToken)
				.ConfigureAwait(false);

			if (reportTimestamp == null)
				return;

			await _categoryReportDatabase.DeleteReportAsync(reportTimestamp, cancellationToken).ConfigureAwait(false);

			// Cleared state makes the next UpdateAsync refresh first and then create everything
			// again.
			_reportTimestamp = null;
			_reportCategoryCache = new Dictionary<int, ReportCategory>();
			_reportCategoryGroupCache = new Dictionary<string, ReportCategoryGroup>();
		}

		/// <summary>
		/// Clears only the timestamp. The next UpdateAsync then rereads it and reloads the mirrors
		/// when the value differs.
		/// </summary>
		public void ClearCache() => _reportTimestamp = null;

		private async Task RefreshReportTimestampFromDbAsync(CancellationToken cancellationToken)
		{
			RandomSequence reportTimestamp = await _categoryReportDatabase.GetReportTimestampAsync(cancellationToken)
				.ConfigureAwait(false);

			// Mirrors are reloaded only when the timestamp changed. A null timestamp means no
			// report, so both mirrors become empty.
			if (!Equals(reportTimestamp, _reportTimestamp))
			{
				_reportTimestamp = reportTimestamp;
				_reportCategoryCache = _reportTimestamp == null
					? new Dictionary<int, ReportCategory>()
					: (await _categoryReportDatabase.GetCategoriesAsync(cancellationToken).ConfigureAwait(false))
						.ToDictionary(c => c.CategoryId);

				_reportCategoryGroupCache = _reportTimestamp == null
					? new Dictionary<string, ReportCategoryGroup>()
					: (await _categoryReportDatabase.GetCategoryGroupsAsync(cancellationToken).ConfigureAwait(false))
					.ToDictionary(cg => cg.CategoryGroupId);
			}

			// Restarts even when nothing changed, so the next check waits another minute.
			_reportRefreshStopwatch.Restart();
		}

		/// <summary>
		/// Copies the cache timestamp, so the rebuilt mirror compares equal on the next update.
		/// Other starts empty.
		/// </summary>
		private ReportCategory CreateReportCategory(Storage.Categories.Category category)
			=> new ReportCategory
			{
				CategoryId = category.CategoryId,
				Name = category.Name,
				UpdatedUtcTime = category.UpdatedUtcTime,
				Timestamp = category.Timestamp,
				Other = new Dictionary<string, string>()
			};

		/// <summary>
		/// The group ID is the formatted key, matching the lookups in UpdateAsync. GroupType is
		/// narrowed to a byte.
		/// </summary>
		private ReportCategoryGroup CreateReportCategoryGroup(Storage.Categories.CategoryGroup categoryGroup)
			=> new ReportCategoryGroup
			{
				CategoryGroupId = categoryGroup.CategoryGroupKey.Format(),
				ReportGroupType = (byte)categoryGroup.GroupType,
				KeyHash = categoryGroup.CategoryGroupKey.GroupKeyHash,
				SchemaName = categoryGroup.CategoryGroupKey.TimelineType,
				Key = categoryGroup.Key,
				CategoryId = categoryGroup.CategoryId,
				UpdatedUtcTime = categoryGroup.UpdatedUtcTime,
				Timestamp = categoryGroup.Timestamp,
				Other = new Dictionary<string, string>()
			};
	}
}
