/*
 * Builds per-hour-of-day activity totals for a group report, one HourTimeModel row per total,
 * device, user or team. GetAsync resolves the query's group keys to common group ids, then
 * dispatches on GroupBy. Every breakdown starts from GetTotalSecondsByTimelineHourAsync, which
 * loads seconds per timeline and hour from the database, filters by hour of day and day of week,
 * and folds the hours into hour-of-day buckets keyed by timeline publish key. Each breakdown then
 * sums those seconds over a row's timelines and divides by 3600 to get hours.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ReportQueries.GroupReportByHours
{
	public class GroupReportByHoursReports
	{
		private readonly CommonReportingQueries _commonReportingQueries;
		private readonly IActivityReportDatabase _groupReportDatabase;

		public GroupReportByHoursReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase groupReportDatabase)
		{
			this._commonReportingQueries = commonReportingQueries;
			this._groupReportDatabase = groupReportDatabase;
		}

		public async Task<HourTimeModel[]> GetAsync(GetGroupReportByHoursQuery query, CancellationToken cancellationToken)
		{
			// A group type is required because the group keys below are encoded together with it.
			if (query.ReportQuery.GroupType == null)
				throw new ArgumentException(nameof(ReportGroupType), query.ReportQuery.GroupType.ToString());
			// Each group key is hashed with ReportHelper.CreateKeyHash and paired with the group
			// type as a byte to form the lookup key.
			var reportGroupKeys = query.GroupKeys.Select(k => new ActivityReportCommonKey(
				(byte)query.ReportQuery.GroupType.Value,
				ReportHelper.CreateKeyHash(k)));
			// Only the resolved ids are kept; which key each id came from is not needed later.
			var commonGroupIds = (await this._groupReportDatabase.GetCommonGroupIdsAsync(reportGroupKeys, cancellationToken)
				.ConfigureAwait(false)).Values.ToArray();

			// The single "All" row is the column-wise sum of the per-user rows, so only users
			// returned by GetUsers contribute to it.
			if (query.GroupBy == GroupByUnit.Total)
			{
				var groupTimes = await GetGroupReportByHoursByUsersAsync(query, cancellationToken, commonGroupIds)
					.ConfigureAwait(false);
				return new[] { new HourTimeModel
				{
					Name = "All",
					TotalHours = 0.Through(23).Select((h, i) => groupTimes.Sum(gt => gt.TotalHours[i])).ToArray(),
				} };
			}

			if (query.GroupBy == GroupByUnit.Sources)
			{
				return await GetGroupReportByHoursBySourcesAsync(query, cancellationToken, commonGroupIds);
			}

			if (query.GroupBy == GroupByUnit.Users)
			{
				return await GetGroupReportByHoursByUsersAsync(query, cancellationToken, commonGroupIds).ConfigureAwait(false);
			}

			if (query.GroupBy == GroupByUnit.Teams)
			{
				return await GetGroupReportByHoursByTeamsAsync(query, commonGroupIds, cancellationToken);
			}

			// Any GroupBy value other than the four handled above is rejected.
			throw new ArgumentException("groupBy");
		}

		private async Task<HourTimeModel[]> GetGroupReportByHoursBySourcesAsync(GetGroupReportByHoursQuery query, CancellationToken cancellationToken, int[] commonGroupIds)
		{
			var totalSecondsByTimelineHour = await this.GetTotalSecondsByTimelineHourAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);

			var devices = await this._commonReportingQueries.GetDevicesAsync(query.ReportQuery.Timelines, cancellationToken).ConfigureAwait(false);
			// Keyed by device name, so two devices with the same name would make ToDictionary
			// throw.
			var devicesTimelines = devices.ToDictionary(sn => sn.DeviceName, sn => sn.Timelines.Select(t => t.TimelinePublishKey).ToArray());

			// For each hour, sums the device's timelines' seconds, treating missing entries as 0,
			// e.g. 1800 + 5400 seconds gives 2.0 hours.
			var hourTimeModels = devicesTimelines.Select(dn => new HourTimeModel
			{
				Name = dn.Key,
				TotalHours = 0.Through(23).Select(h => dn.Value.Sum(id => totalSecondsByTimelineHour.GetValueOrDefault(Tuple.Create(id, h))) / 3600.0).ToArray()
			}).ToArray();
			return hourTimeModels;
		}

		private async Task<HourTimeModel[]> GetGroupReportByHoursByUsersAsync(GetGroupReportByHoursQuery query, CancellationToken cancellationToken, int[] commonGroupIds)
		{
			// Every publish key returned from the database must be in this map, or the owner
			// lookup below throws.
			var ownerIdsByTimelinePublishKey = query.ReportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey, t => t.Owner.UserId);

			var totalSecondsByTimelineHour = await this.GetTotalSecondsByTimelineHourAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);

			// Regroups per-timeline seconds into per-owner seconds, so a user with several
			// timelines gets them summed per hour.
			var totalSecondsByOwnerHour = totalSecondsByTimelineHour.GroupBy(kv => new
				{
					OwnerId = ownerIdsByTimelinePublishKey[kv.Key.Item1],
					Hour = kv.Key.Item2
				})
				.ToDictionary(g => Tuple.Create(g.Key.OwnerId, g.Key.Hour),
					g => g.Sum(x => x.Value));

			var userDisplayNames = this._commonReportingQueries.GetUsers(query.ReportQuery.Timelines);
			// One row per user from the query's timelines; users with no recorded seconds get
			// zeros in every hour.
			var hourTimeModels = userDisplayNames.Select(u => new HourTimeModel
			{
				Name = u.DisplayName,
				TotalHours = 0.Through(23).Select(h => totalSecondsByOwnerHour.GetValueOrDefault(Tuple.Create(u.UserId, h)) / 3600.0).ToArray()
			}).ToArray();
			return hourTimeModels;
		}

		private async Task<HourTimeModel[]> GetGroupReportByHoursByTeamsAsync(GetGroupReportByHoursQuery query, int[] commonGroupIds, CancellationToken cancellationToken)
		{
			var totalSecondsByTimelineHour = await this.GetTotalSecondsByTimelineHourAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);

			// Uses the team grouping already carried by the query when present, and loads it from
			// the timelines otherwise.
			var timelinesByTeam = query.ReportQuery.TimelinesByTeam
				?? await _commonReportingQueries.GetTimelinesByTeamAsync(query.ReportQuery.Timelines, cancellationToken).ConfigureAwait(false);

			var servicesTotalHours = timelinesByTeam.Select(kv => new HourTimeModel
			{
				Name = kv.Key.Name,
				TotalHours = 0.Through(23).Select(h => kv.Value.Select(t => totalSecondsByTimelineHour.GetValueOrDefault(Tuple.Create(t.TimelinePublishKey, h))).Sum() / 3600.0).ToArray()
			}).ToArray();

			return servicesTotalHours;
		}

		private async Task<Dictionary<Tuple<string, int>, int>> GetTotalSecondsByTimelineHourAsync(GetGroupReportByHoursQuery query, int[] commonGroupIds, CancellationToken cancellationToken)
		{
			var timelinePublishKeys = query.ReportQuery.GetTimelinePublishKeys();
			// An empty commonGroupIds array returns nothing, but a null one passes this check
			// because ?.Any() yields null, not false.
			if (timelinePublishKeys.Length == 0 || commonGroupIds?.Any() == false)
			{
				return new Dictionary<Tuple<string, int>, int>();
			}

			// The third argument is true only when the query excludes some days of the week.
			var hourQueryByTable = this._commonReportingQueries.GetHourQueryByTable(query.FromDate, query.ToDate, !query.IsAllDaysOfWeek(), query.ReportQuery.ShiftDayStart);

			// Rows are filtered before grouping, and (int)Hour % 24 folds each hour value into an
			// hour of day, e.g. 50 lands in bucket 2.
			var totalSecondsByTimelineHour =
				(await this._groupReportDatabase.GetTotalSecondsByTimelineHourAsync(timelinePublishKeys, commonGroupIds, query.ReportQuery.GroupType ?? throw new ArgumentException(nameof(ReportGroupType), query.ReportQuery.GroupType.ToString()), hourQueryByTable, cancellationToken).ConfigureAwait(false))
				.Where(x => query.IsWithinHourOfDay(x.Hour) && query.IsWithinDayOfWeek(x.Hour, query.ReportQuery.ShiftDayStart))
				.GroupBy(x => Tuple.Create(x.TimelinePublishKey, (int)x.Hour % 24), x => x.TotalSeconds)
				.ToDictionary(g => g.Key, g => g.Sum());

			return totalSecondsByTimelineHour;
		}
	}
}
