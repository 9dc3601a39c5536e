/*
 * Builds SQLite statement text for a report's Timeline, Folder, Group, GroupList and GroupListItem
 * tables. Each table name is the constructor's prefix plus a fixed suffix, so a prefix of 'R1_'
 * targets 'R1_Folder'. Methods only return strings; callers run them and bind values to the
 * @-named parameters in the text. Every select, update and delete except GetTimelinesSql is scoped
 * by @ReportId. Folder, group and group list garbage goes through
 * SqliteReportDatabaseProviderHelper in capped batches, while timeline rows are removed in one
 * statement.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Sqlite.Reporting
{
    public class SqliteEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
    {
        /// <summary>
        /// Joined into the SQL text as is rather than passed as a parameter.
        /// </summary>
        private readonly string _tablePrefix;

        public DbTable GroupTable { get; }

        public SqliteEntityReportDatabaseProvider(string tablePrefix)
        {
            _tablePrefix = tablePrefix;

            // Set once here; the get-only property never changes afterwards.
            GroupTable = ActivityReportTables.GroupTable(tablePrefix);
        }

        // Timeline

        public string GetTimelinesSql()
        {
            // Reads the timelines of every report, so ReportId is selected to tell rows apart.
            // GetTimelineSql filters on @ReportId and leaves that column out.
            return
                @"select ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other from " +
                _tablePrefix + @"Timeline";
        }

        public string GetTimelineSql()
        {
            return
                @"select TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other from " +
                _tablePrefix + @"Timeline where ReportId = @ReportId";
        }

        public string CreateTimelineSql()
        {
            // Needs all eleven parameters bound, @ReportId through @Other. TimelineKey and
            // PublishKey are written only here, since the update statement leaves them unchanged.
            return
                @"insert into " + _tablePrefix + @"Timeline (ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other) values (@ReportId, @TimelineKey, @PublishKey, @Name, @SchemaName, @SchemaVersion, @BaseSchemaName, @BaseSchemaVersion,  @OwnerId, @EnvironmentId, @Other)";
        }

        public string UpdateTimelineSql()
        {
            return
                @"update " + _tablePrefix + @"Timeline set Name = @Name, SchemaName = @SchemaName, SchemaVersion = @SchemaVersion, BaseSchemaName = @BaseSchemaName, BaseSchemaVersion = @BaseSchemaVersion, OwnerId = @OwnerId, EnvironmentId = @EnvironmentId,  Other = @Other where ReportId = @ReportId";
        }

        public string CollectTimelineGarbageSql()
        {
            // Removes every timeline row of the report in one statement with no batch cap, unlike
            // the folder and group collectors.
            return @"delete from " + _tablePrefix + @"Timeline where ReportId = @ReportId";
        }

        // Folder

        public string GetFoldersSql(IEnumerable<string> folderIdParameters)
        {
            // A null list adds no filter and returns all folders of the report. A list becomes an
            // IN clause of parameter names, so ["f0", "f1"] gives ' and FolderId in (@f0,@f1)'. An
            // empty list still produces an IN clause with nothing inside, so null and empty give
            // different text.
            var folderIdCondition = folderIdParameters == null
                ? string.Empty
                : $" and FolderId in ({string.Join(",", folderIdParameters.Select(p => "@" + p))})";

            return
                @"select FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from " +
                _tablePrefix + @"Folder where ReportId = @ReportId" + folderIdCondition;
        }

        public string CreateFolderSql()
        {
            return @"insert into " + _tablePrefix +
                   @"Folder(ReportId, FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other) values (@ReportId, @FolderId, @Key, @Name, @Color, @SourceId, @CurrentChangeSequence, @CurrentChangeRandomValue, @Other)";
        }

        public string UpdateFolderSql()
        {
            return
                @"update " + _tablePrefix +
                @"Folder set [Key] = @Key, Name = @Name, Color = @Color, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and FolderId = @FolderId";
        }

        public string DeleteFolderSql()
        {
            return @"delete from " + _tablePrefix + @"Folder where ReportId = @ReportId and FolderId = @FolderId";
        }

        public string CollectFolderGarbageSql()
        {
            // Deletes the report's folder rows in batches, one batch per call.
            return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "Folder", "FolderId");
        }

        // Group

        public string GetGroupsSql(IEnumerable<string> groupIdParameters, IEnumerable<string> groupKeyHashParameters,
            IEnumerable<string> folderIdParameters)
        {
            // The three optional filters are joined with and, so a row must match every list that
            // is not null. Passing null for all three returns every group of the report.
            var groupIdCondition = groupIdParameters == null
                ? string.Empty
                : $" and GroupId in ({string.Join(",", groupIdParameters.Select(p => "@" + p))})";
            var groupKeyHashCondition = groupKeyHashParameters == null
                ? string.Empty
                : $" and KeyHash in ({string.Join(",", groupKeyHashParameters.Select(p => "@" + p))})";
            var folderIdCondition = folderIdParameters == null
                ? string.Empty
                : $" and FolderId in ({string.Join(",", folderIdParameters.Select(p => "@" + p))})";

            return
                @"select GroupId, ReportGroupType, KeyHash, [Key], Name, Color, SkipColor, Icon16, Icon32, FolderId, GroupType, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from " +
                _tablePrefix + @"Group where ReportId = @ReportId" + groupIdCondition + groupKeyHashCondition + folderIdCondition;
        }

        public string UpdateGroupSql()
        {
            return
                @"update " + _tablePrefix + @"Group set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, Name = @Name, Color = @Color, SkipColor = @SkipColor, Icon16 = @Icon16, Icon32 = @Icon32, FolderId = @FolderId, GroupType = @GroupType,IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence,CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string DeleteGroupSql()
        {
            return @"delete from " + _tablePrefix + @"Group where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string CollectGroupGarbageSql()
        {
            return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "Group", "GroupId");
        }

        // Group lists

        public string GetGroupListsSql(IEnumerable<string> groupListIdParameters, IEnumerable<string> keyHashParameters)
        {
            // Same null-means-no-filter rule as GetFoldersSql; when both lists are given, a row
            // must match both.
            var groupListIdCondition = groupListIdParameters == null
                ? string.Empty
                : $" and GroupListId in ({string.Join(",", groupListIdParameters.Select(p => "@" + p))})";
            var keyHashCondition = keyHashParameters == null
                ? string.Empty
                : $" and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";

            return
                @"select GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from " +
                _tablePrefix + @"GroupList where ReportId = @ReportId" + groupListIdCondition + keyHashCondition;
        }

        public string GetGroupListItemsSql(IEnumerable<string> groupListIdParameters)
        {
            var groupListIdCondition = groupListIdParameters == null
                ? string.Empty
                : $" and GroupListId in ({string.Join(",", groupListIdParameters.Select(p => "@" + p))})";

            // Returns membership rows with their DisplayOrder; the statement has no order by, so
            // sorting is left to the caller.
            return @"select GroupListId, GroupId, DisplayOrder from " + _tablePrefix +
                   @"GroupListItem where ReportId = @ReportId" + groupListIdCondition;
        }

        public string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            // Finds every group list holding at least one of the given groups, then returns all
            // items of those lists, not only the matching ones. If list L holds groups A and B and
            // only A is asked for, both L-A and L-B come back. A null list throws when Select
            // runs, so this filter has no null case.
            return @"select GroupListId, GroupId, DisplayOrder from " + _tablePrefix +
                   @"GroupListItem where ReportId = @ReportId and GroupListId in (select GroupListId from " + _tablePrefix +
                   @"GroupListItem where ReportId = @ReportId and GroupId in (" +
                   string.Join(",", groupIdParameters.Select(p => "@" + p)) + "))";
        }

        public string CreateGroupListSql()
        {
            // Inserts the list row only; member groups go in separately, one
            // CreateGroupListItemSql statement per item.
            return
                @"insert into " + _tablePrefix + @"GroupList(ReportId, GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other) values (@ReportId, @GroupListId, @ReportGroupType, @KeyHash, @Key, @Name, @Color, @IsBillable, @CommonId, @SourceId, @CurrentChangeSequence,@CurrentChangeRandomValue, @Other)";
        }

        public string UpdateGroupListSql()
        {
            return
                @"update " + _tablePrefix + @"GroupList set ReportGrouptype = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue= @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string DeleteGroupListSql()
        {
            return @"delete from " + _tablePrefix +
                   @"GroupList where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string CreateGroupListItemSql()
        {
            return @"insert into " + _tablePrefix +
                   @"GroupListItem(ReportId, GroupListId, GroupId, DisplayOrder) values (@ReportId, @GroupListId, @GroupId, @DisplayOrder)";
        }

        /// <summary>
        /// Removes every item of one list at once, so changing membership through these statements
        /// takes this delete followed by fresh inserts.
        /// </summary>
        public string DeleteGroupListItemsSql()
        {
            return @"delete from " + _tablePrefix +
                   @"GroupListItem where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string CollectGroupListGarbageSql()
        {
            return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "GroupList", "GroupListId");
        }

        public string CollectGroupListItemGarbageSql()
        {
            // The 1000 cap applies to rows picked by the subquery, but the delete removes every
            // row whose GroupListId is among them. One call can therefore delete more than 1000
            // items when a list's items fall partly outside the picked rows.
            return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "GroupListItem",
                "GroupListId");
        }
    }
}
