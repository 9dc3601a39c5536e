/*
 * Records an update's effect on report data for each entity kind: created or updated entities
 * keyed by id, and deleted ids in a set. All collections are get-only and start empty, so callers
 * fill them in place. Adding an id already in a deleted set leaves the set unchanged.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public class ActivityUpdateResult
    {
        public IDictionary<int, ActivityReportActivity> CreatedOrUpdatedActivities { get; } =
            new Dictionary<int, ActivityReportActivity>();
        public HashSet<int> DeletedActivityIds { get; } =
            new HashSet<int>();


        public IDictionary<int, ReportGroup> CreatedOrUpdatedGroups { get; } =
            new Dictionary<int, ReportGroup>();
        public HashSet<int> DeletedGroupIds { get; } =
            new HashSet<int>();

        public IDictionary<int, ReportGroupList> CreatedOrUpdatedGroupLists { get; } =
            new Dictionary<int, ReportGroupList>();
        public HashSet<int> DeletedGroupListIds { get; } =
            new HashSet<int>();

        public IDictionary<int, ReportFolder> CreatedOrUpdatedFolders { get; } =
            new Dictionary<int, ReportFolder>();
        public HashSet<int> DeletedFolderIds { get; } =
            new HashSet<int>();
    }
}
