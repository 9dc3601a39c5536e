/*
 * Builds tag time reports as a table whose rows are tag lists and whose columns depend on the
 * requested total: one grand total, hour of day, date buckets, team, user or device source.
 * GetAsync stores a date helper and dispatches on TotalBy. Each grouping method calls
 * QueryTimesAsync, which fetches time rows for the query's timelines, resolves each row's tag list
 * and drops rows that fail the label filter. The method then sums seconds per tag list and per
 * column into a jagged TotalSeconds array aligned with Rows and Columns, writing 0 where a tag has
 * no time in a column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.Tags;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
	public class TagReports
	{
		/// <summary>
		/// Pairs a fetched time row with its resolved tag list, so the grouping methods can key
		/// their sums on TagList.
		/// </summary>
		private class QueryTimeRowWithTagList
		{
			public QueryTimeRow Row { get; }
			public ActivityReportCommonGroupList TagList { get; }

			public QueryTimeRowWithTagList(QueryTimeRow row, ActivityReportCommonGroupList tagList)
			{
				Row = row;
				TagList = tagList;
			}
		}

		private readonly CommonReportingQueries _commonReportingQueries;
		/// <summary>
		/// Not readonly because GetAsync replaces it on every call; GetTagsGroupedByTimeAsync reads
		/// it afterwards, so it holds per-call state on a shared instance.
		/// </summary>
		private ReportingDateHelper _reportingDateHelper;
		private readonly IActivityReportDatabase _activityReportDatabase;

		public TagReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
		{
			_commonReportingQueries = commonReportingQueries;
			_activityReportDatabase = activityReportDatabase;
		}

		public async Task<TagReportResult> GetAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			using (Profiler.Task($"TagReports.Get.{query.TotalBy}"))
			{
				// Rebuilt per call because the first day of the week comes from the query, and
				// week buckets depend on it.
				_reportingDateHelper = new ReportingDateHelper(query.ReportQuery.FirstDayOfWeek);
				switch (query.TotalBy)
				{
					case TagReportTotalBy.All:
						return await GetTagsGroupedByAllAsync(query, cancellationToken).ConfigureAwait(false);
					case TagReportTotalBy.HourOfDay:
						return await GetTagsGroupedByHourOfDayAsync(query, cancellationToken).ConfigureAwait(false);
					case TagReportTotalBy.Day:
						return await GetTagsGroupedByTimeAsync(query, GroupByTime.Day, cancellationToken).ConfigureAwait(false);
					case TagReportTotalBy.Week:
						return await GetTagsGroupedByTimeAsync(query, GroupByTime.Week, cancellationToken).ConfigureAwait(false);
					case TagReportTotalBy.Month:
						return await GetTagsGroupedByTimeAsync(query, GroupByTime.Month, cancellationToken).ConfigureAwait(false);
					case TagReportTotalBy.Year:
						return await GetTagsGroupedByTimeAsync(query, GroupByTime.Year, cancellationToken).ConfigureAwait(false);
					case TagReportTotalBy.Team:
						return await GetTagsGroupedByTeamAsync(query, cancellationToken).ConfigureAwait(false);
					case TagReportTotalBy.User:
						return await GetTagsGroupedByUserAsync(query, cancellationToken).ConfigureAwait(false);
					case TagReportTotalBy.Timeline:
						return await GetTagsGroupedBySourceAsync(query, cancellationToken).ConfigureAwait(false);
					default:
						// Reached by any TotalBy value not listed above.
						throw new ArgumentOutOfRangeException(nameof(query.TotalBy), query.TotalBy, "Unknown totalBy value.");
				}
			}
		}

		/// <summary>
		/// Returns an empty array when there are no timelines, or when StartTags is set but matches
		/// no tag lists. Otherwise returns only rows whose CommonId resolves to a tag list and
		/// whose labels pass the filter. A null returnColumn, as used by the All report, asks for
		/// no extra breakdown column.
		/// </summary>
		private async Task<QueryTimeRowWithTagList[]> QueryTimesAsync(GetTagsQuery query, QueryTimeColumn returnColumn, CancellationToken cancellationToken)
		{
			using (Profiler.Task("QueryTimes"))
			{
				string[] timelinePublishKeys = query.ReportQuery.GetTimelinePublishKeys();
				// Skips the database entirely, so every report built on this returns zero rows and
				// zero-length TotalSeconds.
				if (timelinePublishKeys.Length == 0) return new QueryTimeRowWithTagList[0];
				Dictionary<int, ActivityReportCommonGroupList> groupLists;
				if (!string.IsNullOrEmpty(query.StartTags))
				{
					// When StartTags is given, the matching tag lists are fetched first and keyed
					// by CommonId; ToDictionary throws if two share an id.
					groupLists = (await _activityReportDatabase.GetCommonGroupListsAsync(ReportGroupType.Tag, query.StartTags, cancellationToken).ConfigureAwait(false)).ToDictionary(gl => gl.CommonId);
				}
				else
				{
					groupLists = null;
				}
				// StartTags matched nothing, so there is nothing to report and the times query is
				// not run.
				if (groupLists != null && groupLists.Count == 0) return new QueryTimeRowWithTagList[0];
				// Passes the known tag ids when StartTags was given and null otherwise.
				var timesToUse = await _activityReportDatabase.GetQueryTimesAsync(timelinePublishKeys, groupLists?.Keys.ToArray(), query.FromDate, query.ToDate, query.HoursOfDay, query.DaysOfWeek, query.ReportQuery.ShiftDayStart, returnColumn, cancellationToken).ConfigureAwait(false);
				
				//Single tags may contain tags that are not persisted in DB. Make sure all tags are known. Fetch additional tags if they are missing.
				if (groupLists == null)
				{
					// Without StartTags, the tag lists are unknown until the times come back, so
					// they are looked up from the CommonIds of the returned rows.
					groupLists=new Dictionary<int, ActivityReportCommonGroupList>();
					var missingTagIds = timesToUse.Select(r => r.CommonId).Where(id => !groupLists.ContainsKey(id)).ToArray();
					if (missingTagIds.Any())
					{
						var missingGroupLists = await _activityReportDatabase.GetCommonGroupListsAsync(missingTagIds, cancellationToken).ConfigureAwait(false);
						// Dictionary.Add throws if the fetched lists contain a repeated CommonId.
						missingGroupLists.Each(gl => groupLists.Add(gl.CommonId, gl));
					}
				}
				var result = new List<QueryTimeRowWithTagList>();
				foreach (var r in timesToUse)
				{
					// Rows whose id resolved to no tag list are dropped rather than reported under
					// an empty tag.
					var tagList = groupLists.GetValueOrDefault(r.CommonId);
					if (tagList != null && FilterLabel(tagList.Key, query.TagLabelFilter))
						result.Add(new QueryTimeRowWithTagList(r, tagList));
				}
				return result.ToArray();
			}
		}

		/// <summary>
		/// A null filter or ShouldContainAny passes every key; other filter types need at least one
		/// label. Intersect yields distinct, case-insensitive matches between the filter labels and
		/// the labels of the key's single tags. With labels [a, b], a key holding only a gives 1
		/// match: ShouldNotContain keeps it (1 != 2) and ShouldContainOnly drops it. A key holding
		/// both gives 2 matches: ShouldNotContain drops it and ShouldContainOnly keeps it. Any
		/// other filter type returns false.
		/// </summary>
		private bool FilterLabel(string key, TagLabelFilter tagLabelFilter)
		{
			if (tagLabelFilter == null || tagLabelFilter.FilterType == TagLabelFilterType.ShouldContainAny) return true;
			if (tagLabelFilter.Labels == null || tagLabelFilter.Labels.Length == 0) throw new ArgumentException("At least one tag label is required.");
			var tags = key.GetAllSingleTagsInSingleCasingFromTagCombination().GetLabels().ToArray();
			var matched = tagLabelFilter.Labels.Intersect(tags, StringComparer.OrdinalIgnoreCase);
			if (tagLabelFilter.FilterType == TagLabelFilterType.ShouldNotContain)
				return matched.Count() != tagLabelFilter.Labels.Length;
			if (tagLabelFilter.FilterType == TagLabelFilterType.ShouldContainOnly)
				return matched.Count() == tagLabelFilter.Labels.Length;
			return false;
		}

		private async Task<TagReportResult> GetTagsGroupedByAllAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			// Sums all seconds per tag list into a single "Total" column, one row per distinct tag
			// list.
			var times = (await QueryTimesAsync(query, null, cancellationToken).ConfigureAwait(false)).GroupBy(r => r.TagList, r => r.Row.TotalSeconds).Select(g => new { TagList = g.Key, TotalSeconds = g.Sum() }).ToArray();
			var result = new TagReportResult
			{
				Columns = new object[] { "Total" },
				Rows = times.Select(t => t.TagList).ToArray(),
				TotalSeconds = new long[times.Length][]
			};
			for (var i = 0; i < times.Length; i++)
				result.TotalSeconds[i] = new[] { times[i].TotalSeconds };
			return result;
		}

		private async Task<TagReportResult> GetTagsGroupedByHourOfDayAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			// Sums seconds per tag list and hour value, then groups those sums by tag list. Value
			// is read without a null check, so every row must carry an hour.
			var times = (await QueryTimesAsync(query, new QueryTimeColumn.HourOfDay(query.ReportQuery.ShiftDayStart), cancellationToken).ConfigureAwait(false))
				.GroupBy(x => new { TagList = x.TagList, HourOfDay = x.Row.HourOfDay.Value }, x => x.Row.TotalSeconds)
				.Select(g => new { TagList = g.Key.TagList, g.Key.HourOfDay, TotalSeconds = g.Sum() })
				.GroupBy(t => t.TagList, ga => ga)
				.ToDictionary(g => g.Key, g => g.ToArray());

			// Hour index d is matched against the rows' HourOfDay, and its column is labelled (d +
			// ShiftDayStart) % 24. With ShiftDayStart 6, index 0 is labelled 6 and index 18 is
			// labelled 0.
			var hours = Enumerable.Range(0, 24).ToArray();

			var allTags = times.Keys.ToArray();
			var result = new TagReportResult
			{
				Columns = hours.Select(i => (object)((i + query.ReportQuery.ShiftDayStart) % 24)).ToArray(),
				Rows = allTags,
				TotalSeconds = new long[allTags.Length][]
			};
			for (int i = 0; i < allTags.Length; i++)
			{
				var index = i;
				result.TotalSeconds[i] = hours
					.Select(d => times[allTags[index]].SingleOrDefault(t => t.HourOfDay == d))
					.Select(x => x?.TotalSeconds ?? 0)
					.ToArray();
			}

			return result;
		}

		private async Task<TagReportResult> GetTagsGroupedByTimeAsync(GetTagsQuery query, GroupByTime groupByTime, CancellationToken cancellationToken)
		{
			// Rows are bucketed by the Date built from their date value, using the chosen
			// granularity, first day of week and shifted day start.
			var times = (await QueryTimesAsync(query, new QueryTimeColumn.Date(groupByTime, query.ReportQuery.FirstDayOfWeek, query.ReportQuery.ShiftDayStart), cancellationToken).ConfigureAwait(false))
				.GroupBy(x => new { TagList = x.TagList, Date = new Date(x.Row.Date.Value) }, x => x.Row.TotalSeconds)
				.Select(g => new { g.Key.TagList, g.Key.Date, TotalSeconds = g.Sum() })
				.GroupBy(t => t.TagList, ga => ga)
				.ToDictionary(g => g.Key, g => g.ToArray());

			// The columns are exactly these bucket start dates between FromDate and ToDate. A row
			// date equal to none of them contributes to no cell.
			var dates = _reportingDateHelper.GetStartDates(query.FromDate, query.ToDate, groupByTime).ToArray();

			var allTags = times.Keys.ToArray();
			var result = new TagReportResult
			{
				Columns = dates.Select(d => (object)d.StartDateTime()).ToArray(),
				Rows = allTags,
				TotalSeconds = new long[allTags.Length][]
			};
			for (int i = 0; i < allTags.Length; i++)
			{
				var index = i;
				// Buckets are compared with ==, and a bucket with no time for this tag gets 0.
				result.TotalSeconds[i] = dates
					.Select(d => times[allTags[index]].SingleOrDefault(t => t.Date == d))
					.Select(x => x?.TotalSeconds ?? 0)
					.ToArray();
			}

			return result;
		}

		private async Task<TagReportResult> GetTagsGroupedByTeamAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			var times = (await QueryTimesAsync(query, new QueryTimeColumn.TimelinePublishKey(), cancellationToken).ConfigureAwait(false))
				.GroupBy(x => new { TagList = x.TagList, x.Row.TimelinePublishKey }, x => x.Row.TotalSeconds)
				.Select(g => new { g.Key.TagList, g.Key.TimelinePublishKey, TotalSeconds = g.Sum() })
				.GroupBy(t => t.TagList, ga => ga)
				.ToDictionary(g => g.Key, g => g.ToArray());

			// Uses the team mapping supplied with the query when present and only otherwise loads
			// it.
			var timelinesByTeam = query.ReportQuery.TimelinesByTeam ??
				await _commonReportingQueries.GetTimelinesByTeamAsync(query.ReportQuery.Timelines, cancellationToken).ConfigureAwait(false);

			// Teams are ordered by their total tag seconds, largest first. A timeline listed in
			// two teams counts toward both.
			var teams = timelinesByTeam
				.Select(t => new { Team = t.Key, TotalTime = times.SelectMany(tt => tt.Value).Where(tt => timelinesByTeam[t.Key].Any(tim => tt.TimelinePublishKey == tim.TimelinePublishKey)).Sum(tt => tt.TotalSeconds) })
				.OrderByDescending(x => x.TotalTime)
				.Select(x => x.Team)
				.ToArray();

			var allTags = times.Keys.ToArray();
			var result = new TagReportResult
			{
				Columns = teams.Select(t => t.Name).ToArray(),
				Rows = allTags,
				TotalSeconds = new long[allTags.Length][]
			};

			for (int i = 0; i < allTags.Length; i++)
			{
				var index = i;
				// Each cell sums this tag's seconds on the team's timelines; a team with no
				// matching rows gets 0.
				result.TotalSeconds[i] = teams
					.Select(team => times[allTags[index]].Where(time => timelinesByTeam[team].Any(tim => time.TimelinePublishKey == tim.TimelinePublishKey)))
					.Select(x => x.Sum(time => (long?)time.TotalSeconds) ?? 0)
					.ToArray();
			}

			return result;
		}

		private async Task<TagReportResult> GetTagsGroupedByUserAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			using (Profiler.Task("GetTagsGroupedByUserAsync"))
			{
				var times = (await QueryTimesAsync(query, new QueryTimeColumn.TimelinePublishKey(), cancellationToken).ConfigureAwait(false))
					.GroupBy(x => new { TagList = x.TagList, x.Row.TimelinePublishKey }, x => x.Row.TotalSeconds)
					.Select(g => new { g.Key.TagList, g.Key.TimelinePublishKey, TotalSeconds = g.Sum() })
					.GroupBy(t => t.TagList, ga => ga)
					.ToDictionary(g => g.Key, g => g.ToArray());

				// Maps each owner's user id to the set of their timeline publish keys, so a user's
				// cells can sum over several timelines.
				var timelinePublishKeysByOwnerIds = query.ReportQuery.Timelines
					.GroupBy(t => t.Owner.UserId, t => t.TimelinePublishKey)
					.ToDictionary(g => g.Key, g => g.ToHashSet());

				// Users are ordered by total tag seconds, largest first; a user without an entry
				// in the map totals 0 instead of failing.
				var users = _commonReportingQueries.GetUsers(query.ReportQuery.Timelines)
					.Select(u => new { User = u, TimelinePublishKeys = timelinePublishKeysByOwnerIds.GetValueOrDefault(u.UserId) })
					.Select(x => new { x.User, TotalTime = x.TimelinePublishKeys == null ? 0 : times.SelectMany(t => t.Value).Where(t => x.TimelinePublishKeys.Contains(t.TimelinePublishKey)).Sum(t => t.TotalSeconds) })
					.OrderByDescending(x => x.TotalTime)
					.Select(x => x.User)
					.ToArray();

				var allTags = times.Keys.ToArray();
				var result = new TagReportResult
				{
					Columns = users.Select(t => t.DisplayName).ToArray(),
					Rows = allTags,
					TotalSeconds = new long[allTags.Length][]
				};

				for (int i = 0; i < allTags.Length; i++)
				{
					var index = i;
					// Repeats the user-to-keys lookup in the same order as the columns, so each
					// value lines up with its DisplayName.
					result.TotalSeconds[i] = users
						.Select(u => new { User = u, TimelinePublishKeys = timelinePublishKeysByOwnerIds.GetValueOrDefault(u.UserId) })
						.Select(x => x.TimelinePublishKeys == null ? 0 : times[allTags[index]].Where(t => x.TimelinePublishKeys.Contains(t.TimelinePublishKey)).Sum(t => t.TotalSeconds))
						.ToArray();
				}
				return result;
			}
		}

		private async Task<TagReportResult> GetTagsGroupedBySourceAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			var times = (await QueryTimesAsync(query, new QueryTimeColumn.TimelinePublishKey(), cancellationToken).ConfigureAwait(false))
					.GroupBy(x => new { TagList = x.TagList, x.Row.TimelinePublishKey }, x => x.Row.TotalSeconds)
					.Select(g => new { g.Key.TagList, g.Key.TimelinePublishKey, TotalSeconds = g.Sum() })
					.GroupBy(t => t.TagList, ga => ga)
					.ToDictionary(g => g.Key, g => g.ToArray());

			var allTags = times.Keys.ToArray();

			// The columns here are device and owner pairs taken from the timelines of each device.
			var devices = await _commonReportingQueries.GetDevicesAsync(query.ReportQuery.Timelines, cancellationToken).ConfigureAwait(false);

			// Totals all tags' seconds per publish key, used only for ordering the columns.
			var totalSecondsByPublishKeys = times.Values.SelectMany(x => x).GroupBy(x => x.TimelinePublishKey).ToDictionary(g => g.Key, g => g.Sum(x => x.TotalSeconds));

			// Expands each device into its timelines and merges those sharing the same device and
			// owner id into one column holding all their publish keys. Columns are ordered by
			// total seconds, largest first, and timelines without time add 0.
			var sourcesWithTime = devices
				.SelectMany(s => s.Timelines, (s, t) => new
				{
					SourceId = TimelineDevice.CreateId(s.DeviceName, t.Owner.UserId),
					DeviceName = TimelineDevice.CreateName(s.DeviceName, t.Owner.DisplayName),
					t.TimelinePublishKey,
					SourceTotalTime = totalSecondsByPublishKeys.GetValueOrDefault(t.TimelinePublishKey)
				})
				.GroupBy(s => new { s.SourceId, s.DeviceName })
				.Select(g => new
				{
					g.Key.DeviceName,
					TimelinePublishKeys = g.Select(t => t.TimelinePublishKey).ToHashSet(),
					TotalTime = g.Sum(t => t.SourceTotalTime)
				})
				.OrderByDescending(x => x.TotalTime)
				.ToArray();

			var result = new TagReportResult
			{
				Columns = sourcesWithTime.Select(t => t.DeviceName).ToArray(),
				Rows = allTags,
				TotalSeconds = new long[allTags.Length][]
			};

			for (int i = 0; i < allTags.Length; i++)
			{
				var index = i;
				// Each cell sums this tag's seconds over the column's publish keys, giving 0 when
				// none match.
				result.TotalSeconds[i] = sourcesWithTime
					.Select(c => times[allTags[index]].Where(time => c.TimelinePublishKeys.Contains(time.TimelinePublishKey)))
					.Select(x => x.Sum(time => (long?)time.TotalSeconds) ?? 0)
					.ToArray();
			}

			return result;
		}
	}
}
