/*
 * Holds three pairs of integer-keyed dictionaries for report folders, groups and group lists,
 * where each pair has a before-update dictionary and a current one. The constructor keeps the
 * references it is given. The caller and this object therefore share the same dictionaries, and
 * changes made by either side are visible to the other.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.Generator
{
    public class EntityCache
    {
        /// <summary>
        /// Keyed by folder id, like the other dictionaries here. Each one is keyed by the id of its
        /// own entity type.
        /// </summary>
        public Dictionary<Int32, ReportFolder> FolderCacheBeforeUpdate { get; }
        public Dictionary<Int32, ReportFolder> FolderCache { get; }
        public Dictionary<Int32, ReportGroup> GroupCacheBeforeUpdate { get; }
        public Dictionary<Int32, ReportGroup> GroupCache { get; }
        public Dictionary<Int32, ReportGroupList> GroupListCacheBeforeUpdate { get; }
        public Dictionary<Int32, ReportGroupList> GroupListCache { get; }

        public EntityCache(
            Dictionary<Int32, ReportFolder> folderCacheBeforeUpdate,
            Dictionary<Int32, ReportFolder> folderCache,
            Dictionary<Int32, ReportGroup> groupCacheBeforeUpdate,
            Dictionary<Int32, ReportGroup> groupCache,
            Dictionary<Int32, ReportGroupList> groupListCacheBeforeUpdate,
            Dictionary<Int32, ReportGroupList> groupListCache
        )
        {
            FolderCacheBeforeUpdate = folderCacheBeforeUpdate;
            FolderCache = folderCache;
            GroupCacheBeforeUpdate = groupCacheBeforeUpdate;
            GroupCache = groupCache;
            GroupListCacheBeforeUpdate = groupListCacheBeforeUpdate;
            GroupListCache = groupListCache;
        }
    }
}
