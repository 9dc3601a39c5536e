using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// SQL text of one database engine for a report's timeline, folder, group and group list rows.
    /// A null id or key-hash list leaves that filter out.
    /// </summary>
    public interface ISqlEntityReportDatabaseProvider
    {
        /// <summary>
        /// The table that holds the group rows.
        /// </summary>
        DbTable GroupTable { get; }

        /// <summary>
        /// Rows are report id, timeline key, publish key, name, schema name and version, base
        /// schema name and version, owner id, environment id, then the other JSON, in that order.
        /// </summary>
        string GetTimelinesSql();
        string CreateTimelineSql();
        string UpdateTimelineSql();
        string CollectTimelineGarbageSql();

        /// <summary>
        /// Every Get...Sql statement is also run with a ReportId parameter. Parameter names come
        /// without "@", such as FolderId0.
        /// </summary>
        string GetFoldersSql(IEnumerable<string> folderIdParameters);
        string CreateFolderSql();
        string UpdateFolderSql();
        string DeleteFolderSql();
        string CollectFolderGarbageSql();

        string GetGroupsSql(IEnumerable<string> groupIdParameters, IEnumerable<string> groupKeyHashParameters, IEnumerable<string> folderIdParameters);
        string UpdateGroupSql();
        string DeleteGroupSql();
        string CollectGroupGarbageSql();

        string GetGroupListsSql(IEnumerable<string> groupListIdParameters, IEnumerable<string> keyHashParameters);
        /// <summary>
        /// Rows are group list id, group id and an order value, in that order.
        /// </summary>
        string GetGroupListItemsSql(IEnumerable<string> groupListIdParameters);
        string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters);
        string CreateGroupListSql();
        string UpdateGroupListSql();
        string DeleteGroupListSql();
        string CreateGroupListItemSql();
        string DeleteGroupListItemsSql();
        string CollectGroupListGarbageSql();
        string CollectGroupListItemGarbageSql();
    }
}
