/*
 * Stores tag source instances in a document database. The constructor registers how
 * TagSourceInstanceDocument maps to storage: its document type name, id, a key taken from the
 * name, timestamp, update time, and how stored metadata is applied back. SaveAsync then writes
 * documents through that configuration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    /// <summary>
    /// One instance holds the configured database and can save many documents.
    /// </summary>
    public class TagSourceInstanceDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        /// <summary>
        /// The Configure call runs here, so each document this class saves goes through this
        /// mapping.
        /// </summary>
        public TagSourceInstanceDatabase(DocumentDatabase documentDatabase)
        {
            // The timestamp callback turns the current timestamp into the next value with
            // RandomSequence. A document whose Name is null gets a null key. The id, update time
            // and timestamp of TagSourceInstanceDocument are read-only. So the metadata callback
            // builds a new document, copying the content fields and taking those three values from
            // storage metadata, with the id converted to int.
            _documentDatabase = documentDatabase;
            // The key compares names after trimming and lower-casing, so " Work" and "work" give
            // the same key.
            _documentDatabase.Configure<TagSourceInstanceDocument>(
                DocumentConfiguration.Create<TagSourceInstanceDocument>()
                .SetDocumentType("TagSourceInstances")
                .SetId(
                    doc => doc.TagSourceInstanceId,
                    false
                )
                .SetComputedKey(
                    doc => doc.Name?.Trim().ToLowerInvariant()
                )
                .SetComputedTimestamp(
                    doc => doc.Timestamp,
                    t => RandomSequence.Parse(t).Next().Format()
                )
                .SetUpdatedUtcTime(
                    doc => doc.UpdatedUtcTime,
                    false
                )
                .SetUpdateDocumentMetadata(
                    (document, metadata) => new TagSourceInstanceDocument(
                        Convert.ToInt32(metadata.Id),
                        document.ServiceProviderId,
                        document.Name,
                        document.StartingTags,
                        document.IsApprovedTagSource,
                        document.Settings,
                        metadata.UpdatedUtcTime,
                        metadata.Timestamp
                    )
                )
            );
        }

        /// <summary>
        /// Always creates a new record.
        /// </summary>
        public async Task<TagSourceInstanceDocument> SaveAsync(
            TagSourceInstanceDocument tagSourceInstance,
            CancellationToken cancellationToken
        ) =>
            await _documentDatabase
                .CreateAsync(tagSourceInstance, cancellationToken)
                .ConfigureAwait(false);
    }
}
