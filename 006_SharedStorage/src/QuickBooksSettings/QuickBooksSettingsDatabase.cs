/*
 * Keeps QuickBooksSettings in the shared DocumentDatabase, registering at construction how the
 * type maps to a document and its metadata. GetSingleAsync reads all such documents and expects at
 * most one. SaveAsync creates a document when the id is 0; otherwise it checks the stored metadata
 * before updating.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.QuickBooksSettings
{
    public class QuickBooksSettingsDatabase : IQuickBooksSettingsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public QuickBooksSettingsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            // The id comes from QuickBooksSettingsId, and the owner is OwnerId as a string. The
            // stored timestamp is the formatted Timestamp, while the next one parses a timestamp
            // and takes Next(). Timestamp and OwnerId stay out of the body because metadata
            // carries them.
            _documentDatabase.Configure<QuickBooksSettings>(DocumentConfiguration
                .Create<QuickBooksSettings>()
                .SetDocumentType("QuickBooksSettings")
                .SetId(t => t.QuickBooksSettingsId, false)
                .SetComputedOwner(t => t.OwnerId.ToString())
                .SetComputedTimestamp(t => t.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
				.DoNotSerialize(t => t.Timestamp)
                .DoNotSerialize(t => t.OwnerId)
                .SetUpdateDocumentMetadata((t, dm) =>
                {
                    // Metadata flows back into the object after database calls. int.Parse throws
                    // if the id or owner metadata is not numeric.
                    t.QuickBooksSettingsId = int.Parse(dm.Id);
                    t.OwnerId = int.Parse(dm.Owner);
                    t.Timestamp = RandomSequence.Parse(dm.Timestamp);
                    return t;
                })
            );
        }

        /// <summary>
        /// SingleOrDefault returns null when no document exists and throws when more than one is
        /// visible.
        /// </summary>
        public async Task<QuickBooksSettings> GetSingleAsync(CancellationToken cancellationToken)
        {
            return (await _documentDatabase
                .GetAsync<QuickBooksSettings>(DocumentQuery.All, cancellationToken)
                .ConfigureAwait(false)).SingleOrDefault();
        }

        public async Task<QuickBooksSettings> SaveAsync(QuickBooksSettings quickBooksSettings, CancellationToken cancellationToken)
        {
            // An id of 0 marks an unsaved object, so it is created and gets its id from metadata.
            if (quickBooksSettings.QuickBooksSettingsId == 0)
            {
                return await _documentDatabase
                    .CreateAsync(quickBooksSettings, cancellationToken)
                    .ConfigureAwait(false);
            }
            
			// Fetches only the metadata for this id, to confirm the document exists and to compare
			// owners.
			var oldDocumentMetadata = (await _documentDatabase
			                                 .GetMetadataAsync<QuickBooksSettings>(
				                                 DocumentQuery.All.WithIds(quickBooksSettings.QuickBooksSettingsId.ToString()), cancellationToken)
			                                 .ConfigureAwait(false))
				.SingleOrDefault();
			if (oldDocumentMetadata == null)
			{
				// A document missing at update time is reported as a concurrency failure rather
				// than recreated.
				throw new DBConcurrencyException($"QuickBooksSettings not found: {quickBooksSettings.QuickBooksSettingsId}");
			}
			// Owner cannot change on update. For example, stored owner "7" with OwnerId 8 throws
			// before anything is written.
			if (Convert.ToInt32(oldDocumentMetadata.Owner) != quickBooksSettings.OwnerId)
			{
				throw new InvalidOperationException(
					"Owner ID for QuickBooksSettings cannot change. "
					+ $"Old owner ID is {oldDocumentMetadata.Owner}, new owner ID is {quickBooksSettings.OwnerId}.");
			}

            return await _documentDatabase
                .UpdateAsync(quickBooksSettings, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
