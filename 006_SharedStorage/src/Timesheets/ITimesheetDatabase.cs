/*
 * Declares timesheet storage scoped by owner: listing and bulk-deleting by owner id, saving one
 * timesheet and deleting one by id, with the deletes returning an int.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timesheets
{
    public interface ITimesheetDatabase
    {
        Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken);
        Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken);
        Task<int> DeleteAsync(int timeSheetId, CancellationToken cancellationToken);
        Task<int> DeleteAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken);
    }
}
