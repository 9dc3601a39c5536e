/*
 * Declares what an engine-specific provider must supply for the activity report: the connection,
 * the tables, and SQL text for activities, common groups and group lists, per-hour and per-group
 * time tables, and the report queries that sum time. Callers bind the values themselves. Methods
 * that take string sequences get the names of those parameters to write into the statement, one
 * name per value, while the int-sequence overloads take the ids themselves. Time tables are picked
 * by an ActivityReportTimeTableRule together with a report group type.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// SQL text of one database engine for the activity report tables. Values go in as the named
    /// parameters the statements use.
    /// </summary>
    public interface ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// The connection the statements are meant for; the DbTable members name the tables the SQL
        /// below reads and writes.
        /// </summary>
        SqlConnectionInfo ConnectionInfo { get; }
        DbTable ActivityTable { get; }
        DbTable CommonGroupTable { get; }
        DbTable CommonGroupListTable { get; }

        /// <summary>
        /// Builders with no arguments return fixed text, and the values it needs are bound by the
        /// caller.
        /// </summary>
        string UpdateActivitySql();
        string UpdateActivityNamesSql();
        string UpdateActivityCommonGroupIdsSql();
        string UpdateActivityCommonGroupListIdsSql();
        string DeleteActivitySql();
        string CollectActivityGarbageSql();
        string CollectActivityByHourGarbageSql();
        string GetActivitySql();
        /// <summary>
        /// The report id parameter names select the reports, while the time bounds and the ordering
        /// arrive as values while the text is built, each of them nullable.
        /// </summary>
        string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool? orderAscending);
        string GetLastCreatedActivitiesSql();
        string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters);
        string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters);
        string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters);
        /// <summary>
        /// Unlike GetActivitiesSql, both time bounds are required here.
        /// </summary>
        string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime);
        string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive);
        /// <summary>
        /// Takes two lists of parameter names, report ids and common ids, plus a flag named inverse
        /// that shapes the statement.
        /// </summary>
        string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse);
        string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime);
        string GetLatestGroupListSql(IEnumerable<string> reportIdParameters);
        string GetUsedGroupListIdsSql();

        /// <summary>
        /// The per-hour activity time table and its delete statement. As in the other builders that
        /// take it, queryIndex is optional and null by default.
        /// </summary>
        DbTable ActivityTimeTableByHour();
        string DeleteActivityTimeByHourSql(int? queryIndex = null);

        /// <summary>
        /// Common groups and group lists are looked up by key hash parameter names and come with
        /// matching update and garbage collection statements.
        /// </summary>
        string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters);
        string UpdateCommonGroupSql(int? queryIndex = null);
        string CollectCommonGroupGarbageSql();
        string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters);
        string UpdateCommonGroupListSql();
        string CollectCommonGroupListGarbageSql();

        /// <summary>
        /// The same rule and group type pair picks the table here and in every statement below that
        /// takes it.
        /// </summary>
        DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
        string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        /// <summary>
        /// Returns a complete DbQuery built from the given values instead of SQL text; dayOfWeek
        /// may be null.
        /// </summary>
        DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId);
        string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex = null);
        string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
        string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType);
        string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

        /// <summary>
        /// Each common group lookup comes in two forms: by key start parameter names or a key hash
        /// batch, and by a set of common ids.
        /// </summary>
        string GetCommonGroupListSql(IEnumerable<string> keyStartParameters);
        string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters);
        string GetCommonGroupListSql(IEnumerable<int> commonIds);
        string GetUserCommonGroupListSql(IEnumerable<int> commonIds);
        string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);
        string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);
        string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds);
        string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds);

        /// <summary>
        /// Report query builders. Ids and filters arrive as values, and hourQueryByTable gives, per
        /// table key, an array of parameter pairs to write into the statement.
        /// </summary>
        string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int dayStartShift);
        /// <summary>
        /// Returns an SQL expression for the hour of day that depends on dayStartShift. GetDateSql
        /// likewise builds an expression over the given hour column for the GroupByTime kind and
        /// first day of week.
        /// </summary>
        string GetHourOfDayColumnSql(int dayStartShift);
        string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int dayStartShift);
        string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);
        string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);
        string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);
        string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);
        string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int dayStartShift);
    }
}
