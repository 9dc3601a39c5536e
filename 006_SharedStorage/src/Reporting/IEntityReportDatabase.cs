using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Reads the folders, groups and group lists a report holds for one timeline. Null id lists
    /// read all of them; ids or keys the report does not hold are left out.
    /// </summary>
    public interface IEntityReportDatabase
    {
        Task<ReportTimeline> GetTimelineAsync(string timelinePublishKey, CancellationToken cancellationToken);

        Task<ReportFolder[]> GetFoldersAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken);

        Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, CancellationToken cancellationToken);

        Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);

        Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, string[] groupKeys, CancellationToken cancellationToken);

        Task<ReportGroup[]> GetGroupsByFolderIdsAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken);

        Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, CancellationToken cancellationToken);

        Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken);

        Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, string[] groupListKeys, CancellationToken cancellationToken);

        Task<ReportGroupList[]> GetGroupListsContainingGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
    }
}
