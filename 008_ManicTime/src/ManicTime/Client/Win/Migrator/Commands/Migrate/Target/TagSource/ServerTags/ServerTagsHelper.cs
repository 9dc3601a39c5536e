/*
 * Migrates a server tag source document by replacing its serialized settings with a new
 * ServerTagSourceSettings built from an empty string.
 */
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource.ServerTags
{
    public static class ServerTagsHelper
    {
        /// <summary>
        /// Returns the document with its server settings reset.
        /// </summary>
        public static SourceTagSourceInstanceDocument MigrateDocument(
            SourceTagSourceInstanceDocument document, 
            MigrationInfo migrationInfo
        )
        {
            // The old SerializedSettings are not read, so nothing from them carries over.
            var targetDocument = new ServerTagSourceSettings(string.Empty);
                
            // Changes and returns the same document instance.
            document.SerializedSettings = JsonConvert.SerializeObject(targetDocument, new JsonSerializerSettings());

            return document;
        }
    }
}
