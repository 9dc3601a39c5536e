/*
 * Stores timesheets as documents of type "Timesheet" in a shared document database. The
 * constructor registers how a Timesheet maps onto document metadata. TimesheetId becomes the
 * document id, OwnerId becomes the owner and Timestamp becomes the timestamp, none of them
 * serialized into the body. Reads and deletes filter by id or owner. A save creates a new document
 * when TimesheetId is 0; otherwise it updates the stored one only if it still exists under the
 * same owner.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timesheets
{
    public class TimesheetDatabase : ITimesheetDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public TimesheetDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            // Configuration has to be registered before any query or save, so it is done once here
            // in the constructor.
            _documentDatabase.Configure<Timesheet>(
                DocumentConfiguration.Create<Timesheet>()
                    .SetDocumentType("Timesheet")
                    .SetId(t => t.TimesheetId, serialize: false)
                    .SetComputedOwner(t => t.OwnerId.ToString())
                    .SetComputedTimestamp(t => t.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(t => t.Timestamp)
                    .DoNotSerialize(t => t.OwnerId)
                    .SetUpdateDocumentMetadata((t, dm) =>
                                               {
                                                   t.TimesheetId = int.Parse(dm.Id);
                                                   t.OwnerId = int.Parse(dm.Owner);
                                                   t.Timestamp = RandomSequence.Parse(dm.Timestamp);
                                                   return t;
                                               }));
        }

        public Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken)
        {
            return _documentDatabase.GetAsync<Timesheet>(
                DocumentQuery.All.WithOwner(ownerId.ToString()),
                cancellationToken);
        }

        public async Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken)
        {
            // Id 0 marks a timesheet that has not been stored yet.
            if (timesheet.TimesheetId == 0)
            {
                return await _documentDatabase.CreateAsync(timesheet, cancellationToken).ConfigureAwait(false);
            }

            // we need to verify that ownerId is same as the one in DB, for security reasons
            var timesheetMetadata = (await _documentDatabase.GetMetadataAsync<Timesheet>(
                DocumentQuery.All.WithIds(timesheet.TimesheetId.ToString()),
                cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            // A missing document is reported as a concurrency failure, for example when it was
            // deleted between load and save.
            if (timesheetMetadata == null)
            {
                throw new System.Data.DBConcurrencyException($"Timesheet not found: {timesheet.TimesheetId}");
            }

            // The owner stored in metadata must match, so a save cannot move a timesheet to
            // another owner.
            if (Convert.ToInt32(timesheetMetadata.Owner) != timesheet.OwnerId)
            {
                throw new InvalidOperationException(
                    $"Owner ID for Timesheet cannot change. " +
                    $"Old owner ID is {timesheetMetadata.Owner}, new owner ID is {timesheet.OwnerId}.");
            }

            return await _documentDatabase.UpdateAsync(timesheet, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes by id alone, without an owner check.
        /// </summary>
        public Task<int> DeleteAsync(int timeSheetId, CancellationToken cancellationToken)
        {
            return _documentDatabase.DeleteAsync<Timesheet>(
                DocumentQuery.All.WithIds(timeSheetId.ToString()),
                cancellationToken);
        }

        /// <summary>
        /// Removes every timesheet whose document owner equals ownerId.
        /// </summary>
        public Task<int> DeleteAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken)
        {
            return _documentDatabase.DeleteAsync<Timesheet>(
                DocumentQuery.All.WithOwner(ownerId.ToString()),
                cancellationToken);
        }
    }
}
