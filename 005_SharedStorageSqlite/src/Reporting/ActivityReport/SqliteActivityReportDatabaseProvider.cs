/*
 * Builds the SQLite SQL text for the activity report store: activity rows, the per-hour activity
 * index, the common group and group list tables, and the per-grouping group time tables. Nearly
 * every method returns a statement string whose @-named parameters the caller binds.
 * UpdateGroupTimeQuery instead writes its values into the SQL it wraps. Table names are formed
 * from TablePrefix, mostly through ActivityReportTables, and the connection settings are resolved
 * once in the constructor. The range-summing methods union one branch per time-grouping table in
 * an hour-range dictionary, then filter the combined rows by report, common id, day of week or
 * hour of day before grouping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Finkit.ManicTime.Shared.AppSettings;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport
{
    /// <summary>
    /// Holds no state besides the resolved connection info and the table definitions, so each SQL
    /// method depends only on its arguments and TablePrefix.
    /// </summary>
    public class SqliteActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// Prepended to every table name built in this class. GetLastCreatedActivitiesSql and
        /// GetCommonGroupListIdMapSql write Ar_ directly instead of reading this field.
        /// </summary>
        public static readonly string TablePrefix = "Ar_";

        public SqlConnectionInfo ConnectionInfo { get; }
        public DbTable ActivityTable { get; }
        /// <summary>
        /// These two definitions are set by field initializers, while ActivityTable is assigned in
        /// the constructor; all three use the same prefix.
        /// </summary>
        public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(TablePrefix);
        public DbTable CommonGroupListTable { get; } = ActivityReportTables.CommonGroupListTable(TablePrefix);

        public SqliteActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqliteConnectionStringFactory connectionStringFactory)
        {
            // The connection string comes from the global app settings snapshot through the
            // factory, for the reporting database type, with a fixed database file name passed as
            // the last argument.
            ConnectionInfo = appSettingsSnapshot.GetSqliteConnectionString(connectionStringFactory, DatabaseTypes.Reporting, "ManicTimeReports.db");
            ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);
        }

        #region Activity

        /// <summary>
        /// Overwrites every mutable column of the single activity matched by ReportId and
        /// ActivityId. SourceId is selected by the read queries but is not among the columns set
        /// here.
        /// </summary>
        public string UpdateActivitySql()
        {
            return
                "update " + TablePrefix + "Activity set " +
                    "Name = @Name, " +
                    "GroupId = @GroupId, " +
                    "CommonGroupId = @CommonGroupId, " +
                    "GroupListId = @GroupListId, " +
                    "CommonGroupListId = @CommonGroupListId, " +
                    "IsActive = @IsActive, " +
                    "IsBillable = @IsBillable, " +
                    "StartLocalTime = @StartLocalTime, " +
                    "StartUtcTime = @StartUtcTime, " +
                    "EndLocalTime = @EndLocalTime, " +
                    "EndUtcTime = @EndUtcTime, " +
                    "Notes = @Notes, " +
                    "RelatedActivityId = @RelatedActivityId, " +
                    "CurrentChangeSequence = @CurrentChangeSequence," +
                    "CurrentChangeRandomValue = @CurrentChangeRandomValue, " +
                    "Other = @Other " +
            "where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        /// <summary>
        /// Renames and re-flags every activity in one report that shares the given GroupListId,
        /// rather than a single activity.
        /// </summary>
        public string UpdateActivityNamesSql()
        {
            return
                "update " + TablePrefix + "Activity set Name = @Name, IsBillable = @IsBillable " +
            "where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        /// <summary>
        /// Points all of a report's activities that have one GroupId at a new CommonGroupId.
        /// </summary>
        public string UpdateActivityCommonGroupIdsSql()
        {
            return
                "update " + TablePrefix + "Activity set CommonGroupId = @CommonGroupId " +
            "where ReportId = @ReportId and GroupId = @GroupId";
        }

        /// <summary>
        /// Same remapping as the method above, keyed by GroupListId and setting CommonGroupListId.
        /// </summary>
        public string UpdateActivityCommonGroupListIdsSql()
        {
            return
                "update " + TablePrefix + "Activity set CommonGroupListId = @CommonGroupListId " +
            "where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string DeleteActivitySql()
        {
            return "delete from " + TablePrefix + "Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string DeleteActivityWhereEndTimeBeforeMinTimeSql()
        {
            return "delete from " + TablePrefix + "Activity where EndLocalTime <= @minTime";
        }

        public string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql()
        {
            return "delete from " + TablePrefix + "ActivityByHour where Hour < @minTime";
        }

        public string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType)
        {
            return "delete from " +
            GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType) +
            " where Hour < @minTime";
        }

        public string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType)
        {
            return "delete from " +
                   GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) +
                   " where Hour < @minTimeYear";
        }

        public string UpdateActivityWhereStartTimeBeforeMinTimeSql()
        {
            return "update " + TablePrefix + "Activity set " +
            "StartLocalTime = @minTime, " +
            "StartUtcTime = datetime(strftime('%s', @minTime) - (strftime('%s', StartLocalTime) - strftime('%s', StartUtcTime)), 'unixepoch')" +
            "where StartLocalTime < @minTime and EndLocalTime > @minTime";
        }

        /// <summary>
        /// Removes year rows whose total has reached zero. Such rows can be left behind when
        /// UpdateReportGroupTypeByYearBeforeMinTimeSql subtracts their entire total.
        /// </summary>
        public string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType)
        {
            return
                "delete from " +
                GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) +
                " where TotalSeconds = 0";
        }

        /// <summary>
        /// group by date, day of week, and common id to determine  how much to detract from year time
        /// </summary>
        public string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType)
        {
            // Maps each day-table row in [@minTimeYear, @minTime) onto its year-table key. The key
            // is the date of @minTimeYear with the row's time of day, a DayOfWeek where strftime's
            // Sunday 0 becomes 7, and the CommonId. Matching rows are summed and subtracted from
            // the year row. The outer where limits the update to year rows that have such a match,
            // so the subquery always finds a value. Example: two Monday 09:00 day rows of 600 s
            // and 300 s remove 900 s from that CommonId's Monday 09:00 year row.
            return
                "update " + GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) +
                " set TotalSeconds = TotalSeconds - " +
                    "(select TotalSeconds from " +
                    "(" +
                        "select Hour, DayOfWeek, CommonId, sum(TotalSeconds) TotalSeconds " +
                        "from " +
                        "( " +
                            "select datetime(date(@minTimeYear), time(Hour)) Hour, " +
                            "case when strftime('%w', Hour) = '0' then 7 else strftime('%w', Hour) end DayOfWeek, " +
                            "CommonId, TotalSeconds " +
                            "from " + GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType) +
                            " where Hour < datetime(@minTime) and  Hour >= @minTimeYear" +
                        ") " +
                        "group by Hour, DayOfWeek, CommonId" +
                    ")t " +
                    "where t.Hour = " + GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) +
                    ".Hour and t.DayOfWeek = " +
                    GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) +
                    ".DayOfWeek " +
                    " and t.CommonId = " + GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) + ".CommonId" +
                    ") " +
                "where(Hour, DayOfWeek, CommonId) in " +
                "( " +
                   "select datetime(date(@minTimeYear), time(Hour)) Hour, " +
                   "case when strftime('%w', Hour) = '0' then 7 else strftime('%w', Hour) end DayOfWeek, " +
                   "CommonId " +
                   "from " + GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType) +
                   " where Hour < datetime(@minTime) and Hour >= @minTimeYear" +
                ")";
        }

        /// <summary>
        /// The garbage-collection SQL comes from the shared helper, given the activity table name
        /// and ActivityId as the key column.
        /// </summary>
        public string CollectActivityGarbageSql()
        {
            return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(
            TablePrefix + "Activity",
            "ActivityId");
        }

        /// <summary>
        /// Same helper as above, applied to the per-hour activity table with Hour as its column
        /// argument.
        /// </summary>
        public string CollectActivityByHourGarbageSql()
        {
            return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(
            ActivityReportTables.GetActivityTimeTableName(TablePrefix),
            "Hour");
        }

        /// <summary>
        /// Reads one activity by its composite key, with the same column list and order as the
        /// other activity reads.
        /// </summary>
        public string GetActivitySql()
        {
            return "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, " +
                "IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, " +
                "Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                "from " + TablePrefix + "Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool? orderAscending)
        {
            if (fromTime != null && toTime != null)
            {
                if ((toTime.Value.Subtract(fromTime.Value)).Duration() <= TimeSpan.FromDays(10))
                {
                    return
                        "select a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, " +
                        "a.IsActive, a.IsBillable, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime," +
                        " a.Notes, a.RelatedActivityId, a.SourceId, " +
                        "a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other " +
                        "from " +
                        "( " +
                            "select distinct ReportId, ActivityId " +
                            "from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " ah " +
                            "where ah.ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                                "and ah.Hour between @FromHour and @ToHour " +
                        ") ah " +
                        "left join " + TablePrefix + "Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId " +
                        (orderAscending != null ? "order by " + (orderAscending.Value ? "StartLocalTime" : "EndLocalTime desc") : string.Empty);
                }
            }
            // Overlap scan: each bound is optional, and an activity matches when it starts before
            // @ToTime and ends after @FromTime, so touching endpoints do not count. orderAscending
            // null adds no ordering, true orders by StartLocalTime, and false orders by
            // EndLocalTime descending.
            return
                    "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, " +
                    "IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, " +
                    "Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                    "from " + TablePrefix + "Activity " +
                    " where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                        (toTime != null ? "and StartLocalTime < @ToTime " : string.Empty) +
                        (fromTime != null ? "and EndLocalTime > @FromTime " : string.Empty) +
                        (orderAscending != null ? "order by " + (orderAscending.Value ? "StartLocalTime" : "EndLocalTime desc") : string.Empty);
        }

        public string GetLastCreatedActivitiesSql()
        {
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, " +
                "IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, " +
                "Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                "from Ar_Activity where ReportId = @ReportId order by ActivityId desc limit @ActivityCount";
        }

        public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters)
        {
            return "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, " +
                "IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, " +
                "Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                "from " + TablePrefix + "Activity " +
                " where ReportId = @ReportId and ActivityId in (" + string.Join(", ", activityIdParameters.Select(p => "@" + p)) + ")";
        }

        /// <summary>
        /// Same pattern as GetActivitiesByIdsSql, matching GroupId within one report.
        /// </summary>
        public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            return "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, " +
                "IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, " +
                "Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                "from " + TablePrefix + "Activity " +
                " where ReportId = @ReportId and GroupId in (" + string.Join(", ", groupIdParameters.Select(p => "@" + p)) + ")";
        }

        /// <summary>
        /// Same pattern again, matching GroupListId within one report.
        /// </summary>
        public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters)
        {
            return "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, " +
                "IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, " +
                "Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                "from " + TablePrefix + "Activity " +
                " where ReportId = @ReportId and GroupListId in (" + string.Join(", ", groupListIdParameters.Select(p => "@" + p)) + ")";
        }

        public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
        {
            if ((toTime.Subtract(fromTime)).Duration() <= TimeSpan.FromDays(1))
            {
                return
                    "select a.ReportId, a.Name, a.GroupListId, a.IsActive, a.StartLocalTime, a.EndLocalTime " +
                    "from " +
                    "( " +
                        "select distinct ReportId, ActivityId " +
                        "from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " ah " +
                        "where ah.ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                            "and ah.Hour between @FromHour and @ToHour " +
                    ") ah " +
                    "left join " + TablePrefix + "Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }
            return
                     "select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime " +
                     "from " + TablePrefix + "Activity " +
                     "where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                        "and StartLocalTime < @ToTime and EndLocalTime > @FromTime ";
        }

        /// <summary>
        /// Gives each report's earliest start and latest end. With onlyActive, rows whose IsActive
        /// is not 1 are ignored.
        /// </summary>
        public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
        {
            return
                "select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime " +
                "from " + TablePrefix + "Activity where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                    (onlyActive ? "and IsActive = 1 " : string.Empty) + "group by ReportId";
        }

        /// <summary>
        /// When commonIdParameters is null, no CommonGroupListId filter is added and inverse has no
        /// effect. Otherwise inverse turns the list into a not-in exclusion.
        /// </summary>
        public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
        {
            // Produces, for example, "and CommonGroupListId not  in (@c0,@c1) ". The doubled space
            // is harmless to SQLite.
            var condition = (commonIdParameters == null) ? string.Empty :
            "and CommonGroupListId " + (inverse ? "not " : "") + " in (" + string.Join(",", commonIdParameters.Select(p => "@" + p)) + ") ";
            return
                "select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime " +
                "from " + TablePrefix + "Activity where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " + condition +
                "group by ReportId";
        }

        /// <summary>
        /// Same two-path choice as GetActivitiesSql, but the index path is limited to spans of 1
        /// day and the result has no ordering.
        /// </summary>
        public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
        {
            if (fromTime != null && toTime != null)
            {
                if ((toTime.Value.Subtract(fromTime.Value)).Duration() <= TimeSpan.FromDays(1))
                {
                    return
                        "select a.ReportId, a.GroupId, a.CommonGroupId, a.IsActive, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime " +
                        "from " +
                        "( " +
                            "select distinct ReportId, ActivityId " +
                            "from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " ah " +
                            "where ah.ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                                "and ah.Hour between @FromHour and @ToHour " +
                        ") ah " +
                        "left join " + TablePrefix + "Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
                }
            }

            return
                     "select ReportId, GroupId, CommonGroupId, IsActive, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime " +
                     "from " + TablePrefix + "Activity " +
                     " where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                        (toTime != null ? "and StartLocalTime < @ToTime " : string.Empty) +
                        (fromTime != null ? "and EndLocalTime > @FromTime " : string.Empty);
        }

        /// <summary>
        /// Grouping by Name and Notes as well as GroupListId means that one group list whose
        /// activities differ in name or notes yields several rows. Each of those rows carries its
        /// own highest CurrentChangeSequence.
        /// </summary>
        public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
        {
            return
                "select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange " +
                "from " + TablePrefix + "Activity where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") group by ReportId, GroupListId, Name, Notes";
        }

        /// <summary>
        /// Lists each GroupListId referenced by at least one activity in the report, once.
        /// </summary>
        public string GetUsedGroupListIdsSql()
        {
            return
                "select distinct GroupListId from " + TablePrefix + "Activity " +
                " where ReportId = @ReportId ";
        }

        #endregion

        #region ActivityTimeByHour

        /// <summary>
        /// Definition of the per-hour activity index table that the index-based read paths query.
        /// </summary>
        public DbTable ActivityTimeTableByHour()
        {
            return ActivityReportTables.ActivityTimeTable(TablePrefix);
        }

        public string DeleteActivityTimeByHourSql(int? queryIndex = null)
        {
            return "delete from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " where " +
                $"ReportId = @ReportId{queryIndex} and " +
                $"Hour = @Hour{queryIndex} and " +
                $"ActivityId = @ActivityId{queryIndex}";
        }

        #endregion

        #region CommonGroup

        /// <summary>
        /// Resolves key hashes to CommonIds within one ReportGroupType; hashes with no row are
        /// simply absent from the result.
        /// </summary>
        public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
        {
            return "select CommonId, KeyHash from " + TablePrefix + "CommonGroup " +
                "where ReportGroupType = @ReportGroupType and KeyHash in (" +
                    string.Join(",", keyHashParameters.Select(p => "@" + p)) + ")";
        }

        /// <summary>
        /// Same queryIndex suffixing as DeleteActivityTimeByHourSql. Key is bracket-quoted, a form
        /// SQLite accepts for identifiers.
        /// </summary>
        public string UpdateCommonGroupSql(int? queryIndex = null)
        {
            return $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
                $"GroupType = @GroupType{queryIndex}, [Key] = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
                $"Icon16 = @Icon16{queryIndex}, Icon32 = @Icon32{queryIndex}, IsBillable = @IsBillable{queryIndex}, UpperKey = @UpperKey{queryIndex} " +
                $"where CommonId = @CommonId{queryIndex}";
        }
        /// <summary>
        /// The left join with an is-null test finds CommonGroup rows that have no Group row with
        /// the same ReportGroupType and KeyHash. Only those rows are deleted.
        /// </summary>
        public string CollectCommonGroupGarbageSql()
        {
            return "delete from " + TablePrefix + "CommonGroup " +
                "where CommonId in (select dg.CommonId from " + TablePrefix + "CommonGroup dg " +
                "left join " + TablePrefix + "Group gtg on dg.ReportGroupType = gtg.ReportGroupType " +
                    " and dg.KeyHash = gtg.KeyHash where gtg.ReportGroupType is null)";
        }

        #endregion

        #region CommonGroupList

        /// <summary>
        /// Group-list counterpart of GetCommonGroupIdsSql, resolving key hashes within one
        /// ReportGroupType.
        /// </summary>
        public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
        {
            return "select CommonId, KeyHash from " + TablePrefix + "CommonGroupList " +
                "where ReportGroupType = @ReportGroupType and KeyHash in (" +
                    string.Join(",", keyHashParameters.Select(p => "@" + p)) + ")";
        }

        /// <summary>
        /// Maps each of a report's group lists to its CommonId. The table name is written with Ar_
        /// directly.
        /// </summary>
        public string GetCommonGroupListIdMapSql()
        {
            return
                "select CommonId, GroupListId from Ar_GroupList " +
                "where ReportId = @ReportId ";
        }

        /// <summary>
        /// Returns one row per GroupListId with the number of the report's activities that use it.
        /// </summary>
        public string GetGroupListUsageCountSql()
        {
            return
                $"select GroupListId, count(*) from {TablePrefix}Activity where ReportId = @ReportId group by GroupListId";
        }

        /// <summary>
        /// Returns, per CommonId, the latest Hour and the total seconds recorded in the day-grouped
        /// tag list table for the report.
        /// </summary>
        public string GetCommonGroupListUsageTimeSummarySql()
        {
            return
                $"select CommonId, max(Hour), sum(TotalSeconds) from {TablePrefix}TagListByDay where ReportId = @ReportId group by CommonId";
        }

        /// <summary>
        /// Unlike UpdateCommonGroupSql, this has no queryIndex suffix and no GroupType or icon
        /// columns.
        /// </summary>
        public string UpdateCommonGroupListSql()
        {
            return "update " + TablePrefix + "CommonGroupList set " +
                "ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, " +
                "Name = @Name, Color = @Color, IsBillable = @IsBillable, UpperKey = @UpperKey " +
                "where CommonId = @CommonId";
        }

        /// <summary>
        /// Same anti-join cleanup as CollectCommonGroupGarbageSql, checked against GroupList rows.
        /// </summary>
        public string CollectCommonGroupListGarbageSql()
        {
            return "delete from " + TablePrefix + "CommonGroupList " +
                "where CommonId in (select dgl.CommonId from " + TablePrefix + "CommonGroupList dgl " +
                "left join " + TablePrefix + "GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType " +
                "and dgl.KeyHash = gtgl.KeyHash where gtgl.ReportGroupType is null)";
        }

        #endregion

        #region GroupTime

        /// <summary>
        /// Each combination of time-table rule and report group type has its own table definition.
        /// </summary>
        public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
        }

        public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return "select Hour, CommonId, TotalSeconds" + GetDayOfWeekColumn(timeTableRule) +
                   " from " + GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType) +
                   " where ReportId = @ReportId " + GetDayOfWeekCondition(timeTableRule, "@") + " and Hour in (" +
                   string.Join(",", hourParameters.Select(p => "@" + p)) + ")";
        }

        public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return "select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds" +
                   GetDayOfWeekColumn(timeTableRule, "gto.") + " from " +
                   GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType) +
                   " gto join " + GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType) +
                   " gtn on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour " +
                   GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.") +
                   " where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";
        }

        /// <summary>
        /// Values are written into the SQL text, not bound. The hour is formatted with the
        /// invariant culture as yyyy-MM-dd HH:mm:ss, so a 9 AM hour appears as its date followed by
        /// 09:00:00. A null dayOfWeek adds no DayOfWeek test.
        /// </summary>
        public DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
            int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId)
        {
            return DbQuery.Create(
            $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set TotalSeconds = {totalSeconds} " +
            $"where ReportId = {reportId} and " +
            "Hour = '" + hour.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "' " + GetDayOfWeekCondition(dayOfWeek) + " and " +
            $"CommonId = {commonId}");
        }

        public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex = null)
        {
            return "delete from " + GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType) +
                   $" where ReportId = @ReportId{queryIndex} and " +
                   $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", "", queryIndex.ToString())} and " +
                   $"CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Deletes every hour of one CommonId in the report, regardless of DayOfWeek.
        /// </summary>
        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return "delete from " + GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType) +
                   " where ReportId = @ReportId and CommonId = @CommonId";
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return "delete from " + GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType) +
                   " where ReportId = @ReportId and Hour in (" +
                   string.Join(",", hourParameters.Select(p => "@" + p)) + ") " + GetDayOfWeekCondition(timeTableRule, "@") +
                   " and CommonId = @CommonId";
        }

        public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType)
        {
            return "insert into " + GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType) +
                   "(ReportId, Hour" + GetDayOfWeekColumn(timeTableRule) + ", CommonId, TotalSeconds)" +
                   "select ReportId, Hour" + GetDayOfWeekColumn(timeTableRule) + ", @NewCommonId, TotalSeconds from " +
                   GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType) +
                   " where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        /// <summary>
        /// Reassigns rows in place within one table, unlike CopyGroupTimesSql, which keeps the
        /// originals.
        /// </summary>
        public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return "update " + GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)
                   + " set CommonId = @NewCommonId where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        /// <summary>
        /// Shared helper call with the group time table name and Hour as its column argument.
        /// </summary>
        public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(
            GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");
        }

        #endregion

        /// <summary>
        /// Each parameter is tested with LIKE against UpperKey, and the tests are OR'd, so a row
        /// matches if any bound pattern matches. The pattern text itself is whatever the caller
        /// binds.
        /// </summary>
        public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            return
                "select CommonId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable" +
                " from " + TablePrefix + "CommonGroupList where ReportGroupType = @ReportGroupType and " +
                "(" + string.Join(" or ", keyStartParameters.Select(p => "UpperKey like @" + p)) + ")";
        }

        public string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            return
                "select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.[Key], gl.Name, gl.Color, gl.IsBillable from " +
                TablePrefix + "GroupList gl " +
                "join " +
                "(" +
                    "select gl.CommonId, max(gl.ReportId) ReportId " +
                    "from " + TablePrefix + "GroupList gl " +
                    "join " + TablePrefix + "Timeline t on t.ReportId = gl.ReportId " +
                    "join " + TablePrefix + "CommonGroupList cgl on gl.CommonId = cgl.CommonId " +
                    "where t.OwnerId = @UserId and cgl.ReportGroupType = @ReportGroupType " +
                    " and (" + string.Join(" or ", keyStartParameters.Select(p => "cgl.UpperKey like @" + p)) + ") " +
                    "group by gl.CommonId" +
                ") t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
        }

        /// <summary>
        /// The integer ids are joined directly into the SQL text, not passed as parameters.
        /// </summary>
        public string GetCommonGroupListSql(IEnumerable<int> commonIds)
        {
            return
                "select CommonId, ReportGroupType, KeyHash, [Key], Name, Color,IsBillable" +
                " from " + TablePrefix + "CommonGroupList where CommonId in (" + string.Join(", ", commonIds) + ")";
        }

        /// <summary>
        /// Same highest-ReportId-per-CommonId selection as the key-prefix overload, filtered by the
        /// given ids instead.
        /// </summary>
        public string GetUserCommonGroupListSql(IEnumerable<int> commonIds)
        {
            return
                "select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.[Key], gl.Name, gl.Color, gl.IsBillable from " +
                TablePrefix + "GroupList gl " +
                "join " +
                "(" +
                    "select gl.CommonId, max(gl.ReportId) ReportId " +
                    "from " + TablePrefix + "GroupList gl " +
                    "join " + TablePrefix + "Timeline t on t.ReportId = gl.ReportId " +
                    "where t.OwnerId = @UserId and gl.CommonId in (" + string.Join(", ", commonIds) + ") " +
                    "group by gl.CommonId" +
                ") t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
        }

        #region Queries

        /// <summary>
        /// Each dictionary entry adds one union all branch over the TagListBy{TimeGrouping} table.
        /// Each branch applies its hour ranges plus the optional hour-of-day and day-of-week tests.
        /// The key's HourSign text is written directly before TotalSeconds, so a sign there changes
        /// that branch's contribution to the sum. Report and CommonId filters are applied once,
        /// outside the union.
        /// </summary>
        public string GetQueryTimesSql(
           int[] reportIds,
           string selectColumn,
           string groupByColumn,
           Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
           int[] commonIds,
           int[] hoursOfDay,
           DayOfWeek[] daysOfWeek,
           int dayStartShift)
        {
            var sb = new StringBuilder();
            // The inner branches expose only ReportId, CommonId, TotalSeconds and selectColumn. A
            // groupByColumn therefore has to name one of those, typically an alias made by
            // selectColumn, such as Date from GetHourOfDayColumnSql.
            var groupBy = string.IsNullOrEmpty(groupByColumn)
                ? "CommonId"
                : $"CommonId, {groupByColumn}";

            sb.AppendLine($"select sum(TotalSeconds) TotalSeconds, {groupBy}");
            sb.AppendLine("from (");
            // The isFirst flag places union all between branches only, so a single-entry
            // dictionary yields a plain select.
            var isFirst = true;
            foreach (var kvp in hourQueryByTable)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.AppendLine("union all");
                }
                sb.AppendLine($"select ReportId, CommonId, {kvp.Key.HourSign}TotalSeconds");
                if (!string.IsNullOrEmpty(selectColumn))
                {
                    sb.Append($", {selectColumn}");
                }
                sb.AppendLine($" from {TablePrefix}TagListBy{kvp.Key.TimeGrouping} where ");
                var conditions = new[]
                {
                    HourConditionBuilder.GetHourConditions(kvp.Value, false),
                    GetHourOfDaySql(hoursOfDay),
                    GetDayOfWeekSql(daysOfWeek, dayStartShift)
                };

                // Null conditions are dropped and the rest are parenthesized, so an or inside one
                // condition cannot combine with the and between them.
                sb.AppendLine(string.Join(" and ", conditions.Where(f => f != null).Select(f => "(" + f + ")")));
            }

            sb.AppendLine($") t where ReportId in ({string.Join(",", reportIds)})");

            // A null commonIds means all CommonIds; an array, even an empty one, adds the in
            // filter.
            if (commonIds != null)
            {
                sb.AppendLine($" and CommonId in ({string.Join(",", commonIds)})");
            }

            sb.AppendLine($"group by {groupBy}");

            return sb.ToString();
        }

        /// <summary>
        /// Shifts each Hour back by dayStartShift hours before taking the hour and aliases the
        /// result Date. Example: a shift of 4 turns a 02:00 Hour into 22:00 of the previous day,
        /// giving 22.
        /// </summary>
        public string GetHourOfDayColumnSql(int dayStartShift)
        {
            return $"cast(strftime('%H',datetime(Hour,'{-dayStartShift} hours')) as integer) Date";
        }

        /// <summary>
        /// A null array returns null, which the callers' condition filters drop. This test reads
        /// the unshifted Hour, unlike the day-of-week test.
        /// </summary>
        public string GetHourOfDaySql(int[] hoursOfDay)
        {
            return hoursOfDay == null
                     ? null
                : "cast(strftime('%H',Hour) as integer) in (" + string.Join(",", hoursOfDay) + ")";
        }

        /// <summary>
        /// SQLite's %w counts Sunday as 0 through Saturday as 6, the same numbering as .NET
        /// DayOfWeek, so the enum values can be cast and listed directly. Example: a shift of 4
        /// turns a Monday 02:00 Hour into Sunday, so it matches 0.
        /// </summary>
        public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int dayStartShift)
        {
            return daysOfWeek == null
                    ? null
                   : $"cast(strftime('%w', datetime(Hour, '{-dayStartShift} hours')) as integer) in ({string.Join(",", daysOfWeek.Cast<int>())})";
        }

        /// <summary>
        /// Returns an SQL expression that maps an hour column to the start date of its period after
        /// shifting it back by dayStartShift hours.
        /// </summary>
        public string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int dayStartShift)
        {
            switch (dateType)
            {
                case GroupByTime.Day:
                    return $"date({hourColumn}, '{-dayStartShift} hours')";
                case GroupByTime.Week:
                    // The modifiers run in order: go back 6 days, apply the shift, then move
                    // forward to the next day whose weekday is firstDayOfWeek. That lands on the
                    // latest such day on or before the shifted date. Example: with Monday first
                    // and no shift, a Wednesday hour goes back to the previous Thursday, then
                    // forward to this week's Monday.
                    return $"date({hourColumn},'-6 days', '{-dayStartShift} hours','weekday {(int)firstDayOfWeek}')";
                case GroupByTime.Month:
                    // Builds year-month-01 from the shifted time, so an hour on the 15th maps to
                    // the 1st of its month.
                    return $"date(strftime('%Y', datetime({hourColumn}, '{-dayStartShift} hours'))||'-'||strftime('%m', datetime({hourColumn}, '{-dayStartShift} hours'))||'-01')";
                case GroupByTime.Year:
                    return $"date(strftime('%Y', datetime({hourColumn}, '{-dayStartShift} hours'))||'-01-01')";
                default:
                    // Any GroupByTime value other than the four handled cases is rejected here.
                    throw new ArgumentOutOfRangeException(nameof(dateType));
            }
        }

        /// <summary>
        /// Key hashes become quoted literals with any single quote doubled, so ab'c is written as
        /// 'ab''c'. The group type byte is written as a number.
        /// </summary>
        public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            return
                "select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32, IsBillable" +
                " from " + TablePrefix + "CommonGroup where KeyHash in (" + string.Join(", ", keyHashBatch.Select(h => "'" + h.Replace("'", "''") + "'")) + ") " +
                $"and ReportGroupType = {reportGroupType}";
        }

        /// <summary>
        /// Per-user variant: keeps, for each matching CommonId, the Group row from the owner's
        /// highest ReportId and returns that row's display values.
        /// </summary>
        public string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            return
                "select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.[Key], g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable" +
                " from " + TablePrefix + "Group g join " +
                "(" +
                    "select g.CommonId, max(g.ReportId) ReportId " +
                    "from " + TablePrefix + "Group g " +
                    "join " + TablePrefix + "Timeline t on t.ReportId = g.ReportId " +
                    "where t.OwnerId = @UserId and g.KeyHash in (" + string.Join(", ", keyHashBatch.Select(h => "'" + h.Replace("'", "''") + "'")) + ") " +
                    $"  and ReportGroupType = {reportGroupType}" +
                    "  group by g.CommonId" +
                ") t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
        }

        /// <summary>
        /// Keeps the prefix fixed while letting the shared table helper choose the name for a
        /// grouping and group type.
        /// </summary>
        private string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            return ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
        }

        /// <summary>
        /// Each branch keeps Hour so the day-of-week and hour-of-day filters can be applied after
        /// the union. Unlike GetQueryTimesSql, no where keyword is written before the hour
        /// conditions here; the builder is called with true instead.
        /// </summary>
        public string GetTotalHoursSql(
            int[] reportIds,
            byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            int dayStartShift)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select sum(TotalSeconds) TotalSeconds from (");
            var isFirst = true;
            foreach (var kvp in hourQueryByTable)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.AppendLine("union all");
                }
                sb.AppendLine($"select ReportId, Hour, {kvp.Key.HourSign}TotalSeconds");
                sb.AppendLine($"from {GetGroupTimeTableName(kvp.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(kvp.Value, true));
            }

            sb.AppendLine(") t where ");
            sb.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));

            return sb.ToString();
        }

        /// <summary>
        /// Same union as GetTotalHoursSql, summed per CommonId and sorted largest first.
        /// maxResultCount 10 appends limit 10, and null returns every group.
        /// </summary>
        public string GetTopGroupsSql(
            int[] reportIds,
            byte reportGroupType,
            int? maxResultCount,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            int dayStartShift)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select CommonId, sum(TotalSeconds) TotalSeconds from (");
            var isFirst = true;
            foreach (var kvp in hourQueryByTable)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.AppendLine("union all");
                }
                sb.AppendLine($"select ReportId, Hour, CommonId, {kvp.Key.HourSign}TotalSeconds");
                sb.AppendLine($"from {GetGroupTimeTableName(kvp.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(kvp.Value, true));
            }

            sb.AppendLine(") t where ");
            sb.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));
            sb.AppendLine("group by CommonId");
            sb.AppendLine("order by TotalSeconds desc");
            if (maxResultCount != null)
            {
                sb.AppendLine($"limit {maxResultCount}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The ReportId test is never null, so the where clause that callers write before this text
        /// always has at least one condition. The optional tests are dropped when their arrays are
        /// null.
        /// </summary>
        private string GetQueryFilters(DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] reportIds, int dayStartShift)
        {
            var conditions = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                GetDayOfWeekSql(daysOfWeek, dayStartShift),
                GetHourOfDaySql(hoursOfDay)
            };

            return string.Join(" and ", conditions.Where(f => f != null).Select(f => "(" + f + ")"));
        }

        /// <summary>
        /// Integer ids are embedded in the SQL text, as in the other id-list overloads.
        /// </summary>
        public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
        {
            return
                "select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32,IsBillable" +
                " from " + TablePrefix + "CommonGroup where CommonId in (" + string.Join(", ", commonIds) + ")";
        }

        /// <summary>
        /// Same highest-ReportId-per-CommonId selection as GetUserCommonGroupListSql, over Group
        /// rows.
        /// </summary>
        public string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds)
        {
            return
                "select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.[Key], g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable" +
                " from " + TablePrefix + "Group g " +
                "join " +
                "(" +
                    "select g.CommonId, max(g.ReportId) ReportId " +
                    "from " + TablePrefix + "Group g " +
                    "join " + TablePrefix + "Timeline t on t.ReportId = g.ReportId " +
                    "where t.OwnerId = @UserId and g.CommonId in (" + string.Join(", ", commonIds) + ") " +
                    "group by g.CommonId" +
                ") t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
        }

        /// <summary>
        /// Builds one clause per group type, joined by or. SQL's and binds tighter than or, so each
        /// type's ReportGroupType test stays with its own hash list. Example: types 2 and 3 give
        /// "ReportGroupType = 2 and KeyHash in (...) or ReportGroupType = 3 and KeyHash in (...)".
        /// </summary>
        public string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var sb = new StringBuilder();
            sb.AppendLine("select CommonId, ReportGroupType, KeyHash from " + TablePrefix + "CommonGroup ");
            sb.AppendLine(
                $"where {string.Join(" or ", keyHashesByGroupType.Select(x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => "'" + kh.Replace("'", "''") + "'"))})"))}");
            return sb.ToString();
        }

        public string GetGroupReportUserCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            // The whole or chain is wrapped in parentheses below, so the OwnerId test applies to
            // every group type and not just the first.
            var conditions = string.Join(" or ", keyHashesByGroupType.Select(x => $"g.ReportGroupType = {x.Key} and g.KeyHash in ({string.Join(",", x.Value.Select(kh => "'" + kh.Replace("'", "''") + "'"))})"));

            return
                "select g.CommonId, g.ReportGroupType, g.KeyHash from " + TablePrefix + "Group g " +
                "join " +
                "(" +
                    "select g.CommonId, max(g.ReportId) ReportId " +
                    "from " + TablePrefix + "Group g " +
                    "join " + TablePrefix + "Timeline t on t.ReportId = g.ReportId " +
                    $"where t.OwnerId = @UserId and ({conditions}) " +
                    "group by g.CommonId" +
                ") t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
        }

        /// <summary>
        /// Group-list counterpart of GetGroupReportCommonGroupSql, with the same quoting and or
        /// structure.
        /// </summary>
        public string GetGroupReportCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var sb = new StringBuilder();
            sb.AppendLine("select CommonId, ReportGroupType, KeyHash from " + TablePrefix + "CommonGroupList ");
            sb.AppendLine(
                $"where {string.Join(" or ", keyHashesByGroupType.Select(x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => "'" + kh.Replace("'", "''") + "'"))})"))}");
            return sb.ToString();
        }

        public string GetGroupReportUserCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            // Parenthesized below for the same reason as in GetGroupReportUserCommonGroupSql.
            var conditions = string.Join(" or ", keyHashesByGroupType.Select(x => $"gl.ReportGroupType = {x.Key} and gl.KeyHash in ({string.Join(",", x.Value.Select(kh => "'" + kh.Replace("'", "''") + "'"))})"));

            return
                "select gl.CommonId, gl.ReportGroupType, gl.KeyHash from " + TablePrefix + "GroupList gl " +
                "join " +
                "(" +
                    "select gl.CommonId, max(gl.ReportId) ReportId " +
                    "from " + TablePrefix + "GroupList gl " +
                    "join " + TablePrefix + "Timeline t on t.ReportId = gl.ReportId " +
                    $"where t.OwnerId = @UserId and ({conditions}) " +
                    "group by gl.CommonId" +
                ") t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
        }

        /// <summary>
        /// Same union as GetTotalHoursSql, with an optional CommonId filter, summed per report. A
        /// null commonIds skips that filter.
        /// </summary>
        public string GetTotalSecondsByReportIdsSql(
             IEnumerable<int> reportIds,
             IEnumerable<int> commonIds,
            byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            int dayStartShift)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
            sb.AppendLine("from (");
            var isFirst = true;
            foreach (var kvp in hourQueryByTable)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.AppendLine("union all");
                }
                sb.AppendLine($"select ReportId, Hour, CommonId, {kvp.Key.HourSign}TotalSeconds");
                sb.AppendLine($"from {GetGroupTimeTableName(kvp.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(kvp.Value, true));
            }

            sb.AppendLine(") t where ");

            var conditions = new[]
            {
               $"ReportId in ({string.Join(",", reportIds)})",
               commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})",
               GetDayOfWeekSql(daysOfWeek, dayStartShift),
               GetHourOfDaySql(hoursOfDay)
            };

            sb.AppendLine(string.Join(" and ", conditions.Where(f => f != null).Select(f => "(" + f + ")")));

            sb.AppendLine("group by ReportId");

            return sb.ToString();
        }

        /// <summary>
        /// Totals per report and Hour bucket. Only the report and optional CommonId filters apply;
        /// there is no day-of-week or hour-of-day test.
        /// </summary>
        public string GetTotalSecondsByReportHourSql(
            IEnumerable<int> reportIds,
            IEnumerable<int> commonIds,
            byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
            sb.AppendLine("from (");
            var isFirst = true;
            foreach (var kvp in hourQueryByTable)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.AppendLine("union all");
                }
                sb.AppendLine($"select ReportId, Hour, CommonId, {kvp.Key.HourSign}TotalSeconds");
                sb.AppendLine($"from {GetGroupTimeTableName(kvp.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(kvp.Value, true));
            }

            sb.AppendLine(") t where ");

            var conditions = new[]
          {
               $"ReportId in ({string.Join(",", reportIds)})",
               commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})"
            };

            sb.AppendLine(string.Join(" and ", conditions.Where(f => f != null).Select(f => "(" + f + ")")));

            sb.AppendLine("group by ReportId, Hour");

            return sb.ToString();
        }

        /// <summary>
        /// Each branch computes its period start with GetDateSql and also exposes Hour so the
        /// hour-of-day filter can run outside. Reports are filtered but not grouped, so the totals
        /// of several reports merge per CommonId and period. No day-of-week filter is applied.
        /// </summary>
        public string GetTotalSecondsByReportDaySql(
            IEnumerable<int> reportIds,
            IEnumerable<int> commonIds,
            byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
           GroupByTime dateType,
           DayOfWeek firstDayOfWeek,
            int[] hoursOfDay,
            int dayStartShift)
        {
            var sb = new StringBuilder();

            sb.AppendLine("select CommonId, Day, sum(TotalSeconds) TotalSeconds");
            sb.AppendLine("from (");
            var isFirst = true;

            foreach (var kvp in hourQueryByTable)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.AppendLine("union all");
                }

                sb.AppendLine($"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, dayStartShift)} Day, {kvp.Key.HourSign}TotalSeconds, Hour");
                sb.AppendLine($"from {GetGroupTimeTableName(kvp.Key.TimeGrouping, reportGroupType)}");
                sb.AppendLine(HourConditionBuilder.GetHourConditions(kvp.Value, true));
            }

            sb.AppendLine(") t where ");

            var conditions = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds == null ? null : $"CommonId in ({string.Join(",", commonIds)})",
                GetHourOfDaySql(hoursOfDay)
            };

            sb.AppendLine(string.Join(" and ", conditions.Where(f => f != null).Select(f => "(" + f + ")")));

            sb.AppendLine("group by CommonId, Day");

            return sb.ToString();
        }

        /// <summary>
        /// Adds the DayOfWeek column, with an optional table alias, only for rules whose tables
        /// have it; otherwise adds nothing.
        /// </summary>
        private string GetDayOfWeekColumn(ActivityReportTimeTableRule timeTableRule, string columnPrefix = "")
        {
            return timeTableRule.ContainsDayOfWeekColumn ? $", {columnPrefix}DayOfWeek" : "";
        }

        /// <summary>
        /// Produces "and {prefix1}DayOfWeek{postfix1} = {prefix2}DayOfWeek". With "@" this compares
        /// a bound parameter to the column, and with "gto." and "gtn." it joins two aliases. It
        /// returns empty text when the rule has no DayOfWeek column.
        /// </summary>
        private string GetDayOfWeekCondition(ActivityReportTimeTableRule timeTableRule, string columnPrefix1, string columnPrefix2 = "", string columnPostfix1 = "")
        {
            return timeTableRule.ContainsDayOfWeekColumn ? "and " + columnPrefix1 + "DayOfWeek" + columnPostfix1 + " = " + columnPrefix2 + "DayOfWeek" : "";
        }

        /// <summary>
        /// Writes the day number directly into the SQL, and returns empty text for null.
        /// </summary>
        private string GetDayOfWeekCondition(int? dayOfWeek)
        {
            return dayOfWeek != null ? $"and DayOfWeek = {dayOfWeek}" : "";
        }

        #endregion
    }
}
