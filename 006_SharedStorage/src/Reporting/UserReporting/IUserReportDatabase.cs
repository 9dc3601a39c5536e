/*
 * Declares asynchronous user-report storage in which reads, updates and deletes exchange a
 * RandomSequence timestamp, plus a query that returns the report's users as an array.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.UserReporting
{
    public interface IUserReportDatabase
    {
        Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);
        Task<RandomSequence> UpdateReportAsync(UserReportUpdate reportUpdate, CancellationToken cancellationToken);
        Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken);
        Task<ReportUser[]> GetUsersAsync(CancellationToken cancellationToken);
    }
}
