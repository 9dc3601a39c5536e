using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    /// <summary>
    /// Stores migrated tag source setups in the "TagSourceInstances" collection of the document
    /// database, registering the document mapping once when constructed.
    /// </summary>
    public class TagSourceInstanceDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public TagSourceInstanceDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // The unique constraint compares names after trimming and lower-casing, so " Work" and
            // "work" count as the same name and cannot both be stored.
            _documentDatabase.Configure<TagSourceInstanceDocument>(
                DocumentConfiguration.Create<TagSourceInstanceDocument>()
                .Name("TagSourceInstances")
                .Id(
                    doc => doc.TagSourceInstanceId,
                    false
                )
                .UniqueConstraint(
                    doc => doc.Name,
                    key => key.Trim().ToLowerInvariant()
                )
                .Timestamp(
                    doc => doc.Timestamp
                )
                .UpdatedUtcTime(
                    doc => doc.UpdatedUtcTime,
                    false
                )
                .ConfigureMetadata(
                    (document, metadata) => new TagSourceInstanceDocument(
                        Convert.ToInt32(metadata.Id),
                        document.ServiceProviderId,
                        document.Name,
                        document.StartingTags,
                        document.IsApprovedTagSource,
                        document.Settings,
                        metadata.CreatedUtcTime,
                        metadata.Timestamp
                    )
                )
            );
        }

        /// <summary>
        /// Always creates a new record; saving a name that already exists under the unique
        /// constraint is left to the database to reject.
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
