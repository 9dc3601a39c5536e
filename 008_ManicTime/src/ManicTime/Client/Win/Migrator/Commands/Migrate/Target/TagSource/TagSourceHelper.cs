using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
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
            return sourceDatabaseReader
                .ReadTagSourceInstanceDocuments(cancellationToken)
                .SkipDuplicates(sourceDatabaseReader, migrationInfo, cancellationToken)
                .Select(x => new Tuple<int, TagSourceInstanceDocument>(x.Id, CreateTagSourceInstanceDocument(x)))
                .ToArray();
        }

        public static TagCombinationListDto[] CreateTagSourceInstanceCacheDocuments(SourceDatabaseReader sourceDatabaseReader, Dictionary<int, int> migratedTagSourceInstanceIdMap, CancellationToken cancellationToken)
        {
            var sourceTagSourceInstanceCacheDocuments = sourceDatabaseReader
                .ReadTagSourceInstanceCacheDocuments(cancellationToken)
                .ToArray();

            return migratedTagSourceInstanceIdMap
                .Select(x => CreateTagSourceInstanceCacheDocument(sourceTagSourceInstanceCacheDocuments.FirstOrDefault(y => y.TagSourceInstanceId == x.Key), x.Value))
                .Where(x => x != null)
                .ToArray();
        }

        private static IEnumerable<SourceTagSourceInstanceDocument> SkipDuplicates(this IEnumerable<SourceTagSourceInstanceDocument> sourceTagSourceInstanceDocuments, SourceDatabaseReader sourceDatabaseReader, MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            foreach (var sourceTagSourceInstanceDocument in sourceTagSourceInstanceDocuments)
            {
                var tagSourceId = sourceTagSourceInstanceDocument.TagSourceId;
                SourceTagSourceInstanceDocument sourceTagSourceInstanceDocumentOrNull;
                if (tagSourceId == "ActiveTag")
                {
                    sourceTagSourceInstanceDocumentOrNull = sourceTagSourceInstanceDocument.ReplaceDuplicateWithSourceMigratedOrNull(migrationInfo);
                }
                else if (tagSourceId == "PinnedTag")
                {
                    sourceTagSourceInstanceDocumentOrNull = sourceTagSourceInstanceDocument.ReplaceDuplicateWithMigrationOrNull(sourceDatabaseReader, cancellationToken);
                }
                else
                {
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
                TagSourceId = sourceTagSourceInstanceDocument.TagSourceId,
                DepthIndex = sourceTagSourceInstanceDocument.DepthIndex,
                Color = sourceTagSourceInstanceDocument.Color,
                Position = sourceTagSourceInstanceDocument.Position,
                Settings = JsonConvert.DeserializeObject<ExpandoObject>(sourceTagSourceInstanceDocument.Settings ?? string.Empty)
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
                TagSourceInstanceId = tagSourceInstanceDocumentId,
                Combinations = sourceTagSourceInstanceCacheDocument.Combination
                    .Select(x => new TagCombinationDto
                    {
                        Concatenated = x.Concatenated,
                        Ids = x.Ids
                    })
                    .ToArray(),
                NumberOfTaggedDays = sourceTagSourceInstanceCacheDocument.NumberOfTaggedDays
            };
        }
    }
}
