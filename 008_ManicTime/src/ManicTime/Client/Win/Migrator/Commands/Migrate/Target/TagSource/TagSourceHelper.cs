using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource.FreshBooks;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource.ServerTags;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public static class TagSourceHelper
    {
        public static Tuple<int, TagSourceInstanceDocument>[] CreateTagSourceInstanceDocuments(SourceDatabaseReader sourceDatabaseReader, MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            // Item1 keeps the source DocumentId next to the new document so that the two can be
            // paired after saving.
            return sourceDatabaseReader
                .GetTagSourceInstanceDocuments(cancellationToken)
                .SkipDuplicates(sourceDatabaseReader, migrationInfo, cancellationToken)
                .Select(x => new Tuple<int, TagSourceInstanceDocument>(x.DocumentId, CreateTagSourceInstanceDocument(x)))
                .ToArray();
        }

        public static TagCombinationListDto[] CreateTagSourceInstanceCacheDocuments(SourceDatabaseReader sourceDatabaseReader, Dictionary<int, int> migratedTagSourceInstanceIdMap, CancellationToken cancellationToken)
        {
            // Materialized once so that the per-entry FirstOrDefault scans an array instead of
            // enumerating the reader again for every map entry.
            var sourceTagSourceInstanceCacheDocuments = sourceDatabaseReader
                .GetTagSourceInstanceCacheDocuments(cancellationToken)
                .ToArray();

            // Output follows the migrated-instance map, not the cache rows: a cache row whose
            // instance was not migrated is dropped, only the first row per source instance id is
            // used, and an instance without a cache row yields null, which the Where removes.
            return migratedTagSourceInstanceIdMap
                .Select(x => CreateTagSourceInstanceCacheDocument(sourceTagSourceInstanceCacheDocuments.FirstOrDefault(y => y.TagSourceInstanceId == x.Key), x.Value))
                .Where(x => x != null)
                .ToArray();
        }

        private static IEnumerable<SourceTagSourceInstanceDocument> SkipDuplicates(this IEnumerable<SourceTagSourceInstanceDocument> sourceTagSourceInstanceDocuments, SourceDatabaseReader sourceDatabaseReader, MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            // The active-tag and pinned-tag sources exist once; a later instance of either is a
            // duplicate and is dropped.
            var migratedSingleTagSourceIds = new HashSet<string>();
            // This is a lazy iterator, so the helpers only run when the caller enumerates, here
            // during ToArray in CreateTagSourceInstanceDocuments.
            foreach (var sourceTagSourceInstanceDocument in sourceTagSourceInstanceDocuments)
            {
                var tagSourceId = sourceTagSourceInstanceDocument.ServiceProviderId;
                SourceTagSourceInstanceDocument sourceTagSourceInstanceDocumentOrNull;
                if (tagSourceId == "ActiveTag" || tagSourceId == "PinnedTag")
                {
                    // HashSet.Add returns false on a repeat, so the first ActiveTag or PinnedTag
                    // in enumeration order is kept and any later one is skipped.
                    sourceTagSourceInstanceDocumentOrNull = migratedSingleTagSourceIds.Add(tagSourceId) ? sourceTagSourceInstanceDocument : null;
                }
                else if (tagSourceId == "FreshBooks")
                {
                    // A null result from the helper drops the document, like a duplicate.
                    sourceTagSourceInstanceDocumentOrNull = FreshBooksHelper.MigrateDocument(sourceTagSourceInstanceDocument, sourceDatabaseReader, cancellationToken);
                }
                else if (tagSourceId == "ServerTags")
                {
                    sourceTagSourceInstanceDocumentOrNull = ServerTagsHelper.MigrateDocument(sourceTagSourceInstanceDocument, migrationInfo);
                }
                else
                {
                    // Any other provider passes through unchanged.
                    sourceTagSourceInstanceDocumentOrNull = sourceTagSourceInstanceDocument;
                }
                if (sourceTagSourceInstanceDocumentOrNull == null)
                {
                    continue;
                }
                yield return sourceTagSourceInstanceDocumentOrNull;
            }
        }

        private static TagSourceInstanceDocument CreateTagSourceInstanceDocument(SourceTagSourceInstanceDocument sourceTagSourceInstanceDocument)
        {
            return new TagSourceInstanceDocument
            {
                ServiceProviderId = sourceTagSourceInstanceDocument.ServiceProviderId,
                Name = sourceTagSourceInstanceDocument.Name,
                StartingTags = sourceTagSourceInstanceDocument.StartingTags,
                IsApprovedTagSource = sourceTagSourceInstanceDocument.IsApprovedTagSource,
                Settings = JsonConvert.DeserializeObject<ExpandoObject>(sourceTagSourceInstanceDocument.SerializedSettings ?? string.Empty)
            };
        }

        private static TagCombinationListDto CreateTagSourceInstanceCacheDocument(SourceTagSourceInstanceCacheDocument sourceTagSourceInstanceCacheDocument, int tagSourceInstanceDocumentId)
        {
            if (sourceTagSourceInstanceCacheDocument == null)
            {
                return null;
            }
            return new TagCombinationListDto
            {
                TagCombinationListId = tagSourceInstanceDocumentId,
                CacheTimestamp = sourceTagSourceInstanceCacheDocument.Timestamp,
                TagCombinations = sourceTagSourceInstanceCacheDocument.Tags
                    .Select(x => new TagCombinationDto(x.Tags, x.Notes))
                    .ToArray()
            };
        }
    }
}
