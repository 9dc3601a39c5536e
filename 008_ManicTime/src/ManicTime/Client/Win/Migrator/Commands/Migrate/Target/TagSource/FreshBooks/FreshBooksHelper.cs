/*
 * Rewrites a tag source document's serialized FreshBooks settings from the source format into the
 * target format. It reads the source settings from JSON and copies each setting value across. It
 * also loads the per-project daily documents from the source database and rebuilds their index
 * strings. The result is written back as JSON onto the same document object.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource.FreshBooks
{
    public static class FreshBooksHelper
    {
        public static SourceTagSourceInstanceDocument MigrateDocument(
            SourceTagSourceInstanceDocument document, 
            SourceDatabaseReader sourceDatabaseReader,
            CancellationToken cancellationToken
        )
        {
            var settings = JsonConvert.DeserializeObject<SourceFreshBooksTagSourceSettings>(document.SerializedSettings);
            // The daily documents come from the source database, not from the settings JSON, so
            // the migrated settings carry them inline.
            var documents = sourceDatabaseReader.GetFreshBooksDailyTimeEntryPerProjectDocuments(cancellationToken);
            
            // Source documents keep the date in Index1 and the project id in Index2. These are
            // joined into one yyyy-MM-dd_projectId index, and the date is parsed with the
            // invariant culture. The list of owned entry ids is passed over as the same array
            // reference.
            var targetDocument = new FreshBooksTagSourceSettings()
            {
                FreshBooksOAuthCredentials = settings.FreshBooksOAuthCredentials,
                ProjectModelItems = settings.ProjectModelItems,
                LastWorkUpdateFrom = settings.LastWorkUpdateFrom,
                LastWorkUpdateTo = settings.LastWorkUpdateTo,
                EnableRounding = settings.EnableRounding,
                NeverRoundToZero = settings.NeverRoundToZero,
                RoundingPrecisionInMinutes = settings.RoundingPrecisionInMinutes,
                RoundingOption = settings.RoundingOption,
                GroupByOption = settings.GroupByOption,
                Documents = documents.Select(x => new FreshBooksDailyTimeEntryPerProjectDocument
                {
                    PluginOwnedTimeEntryIds = x.PluginOwnedTimeEntryIds,
                    Index = FreshBooksDailyTimeEntryPerProjectDocument.CreateIndex(x.Index2, DateTime.Parse(x.Index1, CultureInfo.InvariantCulture))
                })
                .ToArray()
            };
            
            // The input document is changed in place; the caller gets back the same object with
            // only SerializedSettings replaced.
            document.SerializedSettings = JsonConvert.SerializeObject(targetDocument, new JsonSerializerSettings());

            return document;
        }
    }
}
