using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Builds one kind of report from timeline changes; the report name comes from the type name
    /// (see ReportNames).
    /// </summary>
    public interface IReportGenerator
    {
        Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);

        Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);

        /// <summary>
        /// Applies one batch of changes and returns the report moved to the last change.
        /// </summary>
        Task<Report> UpdateReportAsync(Report report, Timeline timeline, Change[] changes, CancellationToken cancellationToken);

        Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken);

        bool IsTimelineValid(Timeline timeline);

        Task<bool> DoesTimelineRequireUpdateAsync(Report report, Timeline timeline, CancellationToken cancellationToken);

        Task BeforeUpdateReportsAsync(CancellationToken cancellationToken);

        Task BeforeDeleteAllReportsAsync(CancellationToken cancellationToken);

        Task CollectGarbageAsync(CancellationToken cancellationToken);
    }
}
