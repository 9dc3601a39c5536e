/*
 * Reads a timeline's folder records from the entity report database by the timeline's PublishKey.
 * When asked, it first waits through TimelineEntityService for the timeline's activity report. One
 * overload passes a null id filter and the other passes the given folder ids.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineEntities
{
    public class FolderReader
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public FolderReader(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
        }

        public async Task<ReportFolder[]> GetFoldersAsync(Timeline timeline, bool waitForReport, CancellationToken cancellationToken)
        {
            // With waitForReport false, the read may return folders from a report that is not yet
            // up to date.
            if (waitForReport)
            {
                await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
            }

            return await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes folderIds through as given.
        /// </summary>
        public async Task<ReportFolder[]> GetFoldersAsync(Timeline timeline, int[] folderIds, bool waitForReport, CancellationToken cancellationToken)
        {
            if (waitForReport)
            {
                await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
            }

            return await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, folderIds, cancellationToken).ConfigureAwait(false);
        }
    }
}
