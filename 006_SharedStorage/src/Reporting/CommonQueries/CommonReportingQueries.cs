/*
 * Answers the shared lookups that reports build on: which timelines exist, who owns them, which
 * teams, users and devices they belong to, and how a date or hour range splits into report
 * periods. Timeline queries load timelines from the timeline service and environments from their
 * database, filter them by schema type and team, then resolve owners through the user database
 * into CommonReportTimeline objects. Team, user and device lookups take those report timelines as
 * input, matching a timeline to a team when any member's Includes accepts the owner's user id and
 * device name. The date and hour helpers are pure computations with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries.Queries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Teams;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;
using Timeline = Shared.Storage.Timelines.Timeline;

namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>
    /// Holds only the injected stores and the default owner; every call reloads from the stores, so
    /// nothing is cached between calls.
    /// </summary>
    public class CommonReportingQueries
    {
        private readonly TeamDatabase _teamDatabase;
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IUserDatabase _userDatabase;
        /// <summary>
        /// Owner used for timelines whose owner id is not among the non-deleted users; when this is
        /// null, such timelines are dropped from results instead.
        /// </summary>
        private readonly CommonReportUser _defaultTimelineOwner;

        public CommonReportingQueries(TeamDatabase teamDatabase, ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, IUserDatabase userDatabase, CommonReportUser defaultTimelineOwner = null)
        {
            _teamDatabase = teamDatabase;
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _userDatabase = userDatabase;
            _defaultTimelineOwner = defaultTimelineOwner;
        }

        /// <summary>
        /// Groups the given timelines under each team that has a matching member; a timeline can
        /// appear under several teams, and teams with no matching timeline are left out of the
        /// dictionary.
        /// </summary>
        public async Task<IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]>> GetTimelinesByTeamAsync(IEnumerable<CommonReportTimeline> timelines, CancellationToken cancellationToken)
        {
            // Materialized once because the array is scanned again for every team.
            var timelinesArray = timelines.ToArray();
            return (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).
                Select(t => new
                {
                    Team = t,
                    Timelines = timelinesArray.Where(timeline => t.Members.Any(teamMember => teamMember.Includes(timeline.Owner.UserId, timeline.DeviceName))).ToArray()
                }).
                Where(x => x.Timelines.Any()).
                ToDictionary(x => CreateCommonReportTeam(x.Team), x => x.Timelines);
        }

        public Task<CommonReportTimeline[]> GetAllTimelinesAsync(CancellationToken cancellationToken)
        {
            // A null group type list and a null team query mean no schema or team filtering.
            return GetTimelinesAsync(null, null, cancellationToken);
        }

        public async Task<CommonReportTimeline[]> GetTimelinesAsync(ReportGroupType[] groupTypes, CommonReportTeamQuery teamQuery, CancellationToken cancellationToken)
        {
            IEnumerable<Timeline> timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var environments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Keyed by environment id so each timeline's device display name can be resolved;
            // ToDictionary throws if two environments share an id.
            var timelineEnvironments = environments.ToDictionary(x => x.Environment.EnvironmentId);
            // Null and empty groupTypes both disable the schema filter; otherwise each group type
            // is mapped to a schema type name that a timeline must have.
            var schemaNames = groupTypes == null || groupTypes.Length == 0 ? null : groupTypes.Select(ReportGroupTypeMap.GetSchemaName).ToArray();
            if (schemaNames != null)
            {
                // This filter is deferred and only runs when a later step enumerates the
                // timelines.
                timelines = timelines.Where(t => schemaNames.Contains(t.Schema.Type.Name));
            }
            if (teamQuery != null)
            {
                timelines = await FilterTimelinesByTeamQueryAsync(teamQuery, timelines, timelineEnvironments, cancellationToken).ConfigureAwait(false);
            }
            return await CreateTimelinesAsync(timelines, timelineEnvironments, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the first date of each period reached by the range. For Month, 2022-01-15 to
        /// 2022-03-03 yields 2022-01-01, 2022-02-01 and 2022-03-01, so the first entry can precede
        /// fromDate.
        /// </summary>
        public IEnumerable<Date> GetStartDates(Date fromDate, Date toDate, GroupByTime groupBy, DayOfWeek firstDayOfWeek)
        {
            switch (groupBy)
            {
                case GroupByTime.Day:
                    return fromDate.Through(toDate);
                case GroupByTime.Week:
                    var weekStartDates = new List<Date>();
                    // Steps in 7-day increments from the week start computed for fromDate,
                    // stopping once past toDate.
                    for (var d = fromDate.WeekStartDate(firstDayOfWeek); d <= toDate; d = d + 7)
                    {
                        weekStartDates.Add(d);
                    }
                    return weekStartDates;
                case GroupByTime.Month:
                    var monthStartDates = new List<Date>();
                    // Adding the length of the current month moves d to the first of the next
                    // month: 2022-01-01 + 31 = 2022-02-01, then + 28 = 2022-03-01.
                    for (var d = new Date(fromDate.Year, fromDate.Month, 1); d <= toDate; d = d + DateTime.DaysInMonth(d.Year, d.Month))
                    {
                        monthStartDates.Add(d);
                    }
                    return monthStartDates;
                case GroupByTime.Year:
                    var yearStartDates = new List<Date>();
                    var yearStartDate = new Date(fromDate.Year, 1, 1);
                    while (yearStartDate <= toDate)
                    {
                        yearStartDates.Add(yearStartDate);
                        yearStartDate = new Date(yearStartDate.Year + 1, 1, 1);
                    }
                    return yearStartDates;
                default:
                    throw new ArgumentOutOfRangeException("groupBy");
            }
        }

        /// <summary>
        /// A timeline passes only if it satisfies both the explicit member list and the stored
        /// team's members, so giving both yields their intersection.
        /// </summary>
        private async Task<Timeline[]> FilterTimelinesByTeamQueryAsync(CommonReportTeamQuery teamQuery, IEnumerable<Timeline> timelines, Dictionary<string, TimelineEnvironment> timelineEnvironments, CancellationToken cancellationToken)
        {
            // With neither a team id nor a member list there is nothing to filter by, so every
            // timeline is kept.
            if (teamQuery == null || !teamQuery.TeamId.HasValue && teamQuery.TeamMembers == null)
            {
                return timelines.ToArray();
            }

            // A null member list accepts every timeline; otherwise some listed member must include
            // the owner id together with the device name resolved from the timeline's environment.
            var ownerBelongsToQueryTeam = (Func<Timeline, bool>)(t => teamQuery.TeamMembers == null || teamQuery.TeamMembers.Any(tm => tm.Includes(t.OwnerId, t.GetDeviceDisplayName(timelineEnvironments.GetValueOrDefault(t.EnvironmentId)))));

            Func<Timeline, bool> ownerBelongsToDatabaseTeam;
            if (!teamQuery.TeamId.HasValue)
            {
                ownerBelongsToDatabaseTeam = t => true;
            }
            else
            {
                var teams = await GetAllTeamsAsync(cancellationToken).ConfigureAwait(false);
                // SingleOrDefault yields null when no team has the id and throws if several do.
                var team = teams.SingleOrDefault(t => t.TeamId == teamQuery.TeamId);

                // If the team id matches no stored team, this predicate rejects every timeline and
                // the result is empty.
                ownerBelongsToDatabaseTeam = t => team != null && team.Members.Any(tm => tm.Includes(t.OwnerId, t.GetDeviceDisplayName(timelineEnvironments.GetValueOrDefault(t.EnvironmentId))));
            }

            return timelines.Where(t => ownerBelongsToQueryTeam(t) && ownerBelongsToDatabaseTeam(t)).ToArray();
        }

        private async Task<CommonReportTimeline[]> CreateTimelinesAsync(IEnumerable<Timeline> timelines, Dictionary<string, TimelineEnvironment> timelineEnvironments, CancellationToken cancellationToken)
        {
            var activeTimelines = timelines.ToArray();
            // Returns early so that no user query is made for an empty set.
            if (activeTimelines.Length == 0)
            {
                return new CommonReportTimeline[0];
            }

            // Only users not marked as deleted come back, so timelines of deleted or unknown
            // owners have no entry in this lookup.
            var owners = (await GetUsersAsync(activeTimelines.Select(t => t.OwnerId), cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId, u => u);

            // An owner missing from the lookup falls back to _defaultTimelineOwner; if that is
            // also null the timeline is removed, so every returned timeline has a non-null Owner.
            return activeTimelines.
                Select(t => new CommonReportTimeline
                {
                    TimelineKey = t.TimelineKey,
                    TimelinePublishKey = t.PublishKey,
                    DeviceName = t.GetDeviceDisplayName(timelineEnvironments.GetValueOrDefault(t.EnvironmentId)),
                    Owner = owners.GetValueOrDefault(t.OwnerId) ?? _defaultTimelineOwner,
                    SchemaName = t.Schema.Type.Name,
                    EnvironmentId = t.EnvironmentId
                }).
                Where(t => t.Owner != null).
                ToArray();
        }

        private async Task<CommonReportUser[]> GetUsersAsync(IEnumerable<int> userIds, CancellationToken cancellationToken)
        {
            // Only the user id and display name are carried into the report user; the ids passed
            // in may repeat, one per timeline.
            return
                (await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userIds?.ToArray()), cancellationToken).ConfigureAwait(false)).
                    Select(u => new CommonReportUser
                    {
                        UserId = u.UserId,
                        DisplayName = u.DisplayName
                    })
                    .ToArray();
        }

        public CommonReportUser[] GetUsers(IEnumerable<CommonReportTimeline> timelines)
        {
            // Keeps one owner per user id, taking the Owner instance of the first timeline in each
            // group; Owner is dereferenced, so every timeline must have one, as
            // CreateTimelinesAsync's output does.
            return timelines.GroupBy(t => t.Owner.UserId).Select(g => g.First().Owner).ToArray();
        }

        public async Task<CommonReportTeam[]> GetAllTeamsAsync(CancellationToken cancellationToken)
        {
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

            return CreateCommonReportTeams(teams);
        }

        /// <summary>
        /// Active here means the team has at least one member that matches some timeline returned
        /// by GetAllTimelinesAsync.
        /// </summary>
        public async Task<CommonReportTeam[]> GetAllTeamsWithActiveTimelinesAsync(CancellationToken cancellationToken)
        {
            var timelines = await GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false);

            return await GetTeamsAsync(timelines, cancellationToken).ConfigureAwait(false);
        }

        public async Task<CommonReportTeam[]> GetTeamsAsync(IEnumerable<CommonReportTimeline> timelines, CancellationToken cancellationToken, IEnumerable<int> teamIdFilter = null)
        {
            var teamIdFilterArray = teamIdFilter?.ToArray();

            // A null filter means all teams, while an empty filter means none and returns before
            // any database call.
            if (teamIdFilterArray != null && teamIdFilterArray.Length == 0)
            {
                return new CommonReportTeam[0];
            }

            // For each team the timelines are scanned until one is accepted by a member's Includes
            // on owner id and device name.
            var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).
                Where(t => (teamIdFilterArray == null || teamIdFilterArray.Contains(t.TeamId)) && timelines.Any(ti => t.Members.Any(tm => tm.Includes(ti.Owner.UserId, ti.DeviceName)))).ToArray();

            return CreateCommonReportTeams(teams);
        }

        /// <summary>
        /// Users are derived from timeline owners, so a user appears only through a kept timeline,
        /// including the default owner when it stands in for a missing one.
        /// </summary>
        public async Task<CommonReportUser[]> GetAllUsersWithActiveTimelinesAsync(CancellationToken cancellationToken)
        {
            var timelines = await GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false);

            return GetUsers(timelines);
        }

        private CommonReportTeam[] CreateCommonReportTeams(IEnumerable<Team> teams)
        {
            return teams.Select(CreateCommonReportTeam).ToArray();
        }

        private CommonReportTeam CreateCommonReportTeam(Team team)
        {
            return new CommonReportTeam
            {
                TeamId = team.TeamId,
                Name = team.Name,
                Members = team.Members
            };
        }

        /// <summary>
        /// Splits an optional day range into queries grouped by their Key, each group sorted by
        /// From. A null date leaves that end open, and the order check is skipped when either end
        /// is null because lifted comparisons with null are false.
        /// </summary>
        public Dictionary<TableHourQueryKey, TableHourQuery[]> GetHourQueryByTable(Date? fromDate, Date? toDate, bool forceByDay, int shiftDayStart)
        {
            var fromHour = fromDate?.StartHour();
            var toHour = toDate?.EndHour();

            if (fromHour > toHour)
            {
                throw new ArgumentException(string.Format("FromHour must be before ToHour ({0}, {1}).", fromHour, toHour));
            }

            return GetHourQueries(fromHour, toHour, shiftDayStart, forceByDay).
                GroupBy(q => q.Key).
                ToDictionary(g => g.Key, g => g.OrderBy(q => q.From).ToArray());
        }

        /// <summary>
        /// Covers the range with Year-grouped queries for whole calendar years and Day-grouped
        /// queries for partial years at either end, then adds boundary queries for a shifted day
        /// start. Example: 2021-03-10 00:00 to 2023-06-30 23:00 gives a Year query for 2022, a Day
        /// query from 2021-03-10 00:00 plus shift to 2021-12-31 23:00, and one from 2023-01-01
        /// 00:00 to 2023-06-30 23:00 plus shift.
        /// </summary>
        private IEnumerable<TableHourQuery> GetHourQueries(Hour? fromHour, Hour? toHour, int shiftDayStart, bool forceByDay)
        {
            Func<Hour?, Hour?> yearStartHour = h => h?.Date.YearStartDate().StartHour() ?? null;
            // Last hour of h's year, one hour before the next January 1, e.g. 2021-12-31 23:00 for
            // any hour in 2021.
            Func<Hour?, Hour?> yearEndHour = h => h?.Date.AddYears(1).YearStartDate().StartHour() - 1 ?? null;

            Hour? fromHourYearStart = yearStartHour(fromHour);
            Hour? toHourYearEnd = yearEndHour(toHour);

            // First whole year in the range: fromHour's own year when it is exactly January 1
            // 00:00, otherwise the next year; null when fromHour is null.
            int? yearlyQueryFromYear = fromHour == fromHourYearStart ? fromHour?.Date.Year : fromHour?.Date.Year + 1;
            // Last whole year: toHour's year when it is exactly the year's last hour, otherwise
            // the year before. For 2021-03-10 to 2023-06-30 both values are 2022.
            int? yearlyQueriesToYear = toHour == toHourYearEnd ? toHour?.Date.Year : toHour?.Date.Year - 1;
            // With no whole year inside, e.g. 2022-03-01 to 2022-11-30 where 2023 exceeds 2021,
            // one Day query covers the range; a null bound makes the comparison false, so open
            // ranges use yearly queries unless forceByDay is set.
            if (forceByDay || yearlyQueryFromYear > yearlyQueriesToYear)
            {
                // Both ends are moved by shiftDayStart hours; a null end stays null.
                yield return new TableHourQuery(ActivityReportTimeGrouping.Day, "", fromHour + shiftDayStart, toHour + shiftDayStart);
                yield break;
            }

            // An open start or end becomes a Year query unbounded on that side, reaching to or
            // from the nearest whole year.
            if (fromHour == null && toHour == null)
            {
                yield return new TableHourQuery(ActivityReportTimeGrouping.Year, "", null, null);
            }
            else if (fromHour == null)
            {
                yield return new TableHourQuery(ActivityReportTimeGrouping.Year, "", null, new Hour(yearlyQueriesToYear.Value, 1, 1, 23));
            }
            else if (toHour == null)
            {
                yield return new TableHourQuery(ActivityReportTimeGrouping.Year, "", new Hour(yearlyQueryFromYear.Value, 1, 1, 0), null);
            }
            else
            {
                // One Year query per whole year, bounded by hours 0 and 23 of that year's January
                // 1.
                for (var yearlyQueryYear = yearlyQueryFromYear.Value; yearlyQueryYear <= yearlyQueriesToYear; yearlyQueryYear++)
                {
                    yield return new TableHourQuery(ActivityReportTimeGrouping.Year, "",
                        new Hour(yearlyQueryYear, 1, 1, 0),
                        new Hour(yearlyQueryYear, 1, 1, 23));
                }
            }

            // A start inside a year adds a Day query from the shifted start to that year's last
            // hour; the comparison is false when fromHour is null.
            if (fromHour != fromHourYearStart)
            {
                yield return new TableHourQuery(ActivityReportTimeGrouping.Day, "", fromHour + shiftDayStart, yearEndHour(fromHour));
            }

            // Likewise a partial final year gets a Day query from its January 1 00:00 to the
            // shifted end.
            if (toHour != toHourYearEnd)
            {
                yield return new TableHourQuery(ActivityReportTimeGrouping.Day, "", yearStartHour(toHour), toHour + shiftDayStart);
            }

            // When the range starts or ends exactly on a year boundary, shiftDayStart hours around
            // it get extra Day queries. With a shift of 4 on 2022-01-01 00:00 to 2022-12-31 23:00,
            // a "-" query covers 2022-01-01 00:00 to 03:00 and an unmarked one covers 2023-01-01
            // 00:00 to 03:00.
            if (shiftDayStart > 0)
            {
                if (fromHour != null && fromHour == fromHourYearStart)
                {
                    yield return new TableHourQuery(ActivityReportTimeGrouping.Day, "-", fromHour, fromHour + shiftDayStart - 1);
                }
                if (toHour != null && toHour == toHourYearEnd)
                {
                    yield return new TableHourQuery(ActivityReportTimeGrouping.Day, "", toHour + 1, toHour + shiftDayStart);
                }
            }
            else if (shiftDayStart < 0)
            {
                // With a shift of -2 on the same range, an unmarked query covers 2021-12-31 22:00
                // to 23:00 and a "-" query covers 2022-12-31 22:00 to 23:00, so the markers swap
                // sides compared with a positive shift.
                if (fromHour != null && fromHour == fromHourYearStart)
                {
                    yield return new TableHourQuery(ActivityReportTimeGrouping.Day, "", fromHour + shiftDayStart, fromHour - 1);
                }
                if (toHour != null && toHour == toHourYearEnd)
                {
                    yield return new TableHourQuery(ActivityReportTimeGrouping.Day, "-", toHour + shiftDayStart + 1, toHour);
                }
            }
        }

        /// <summary>
        /// A null timelines argument loads all timelines unfiltered; devices are grouped only by
        /// display name, so timelines of different owners with the same device name form one
        /// device.
        /// </summary>
        public async Task<CommonReportDevice[]> GetDevicesAsync(IEnumerable<CommonReportTimeline> timelines, CancellationToken cancellationToken)
        {
            var timelineArray = timelines ?? await GetTimelinesAsync(null, null, cancellationToken).ConfigureAwait(false);

            return
                timelineArray.GroupBy(t => t.DeviceName).
                Select(g => new CommonReportDevice(g.Key, g)).
                ToArray();
        }
    }
}
