using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource.ServerTags
{
    public static class ServerTagsHelper
    {
        /// <summary>
        /// Returns null when the saved settings belong to a different major version than the one
        /// being migrated from, so callers must treat null as "not migrated".
        /// </summary>
        public static SourceTagSourceInstanceDocument MigrateDocument(
            SourceTagSourceInstanceDocument document, 
            MigrationInfo migrationInfo
        )
        {
            var settings = JsonConvert.DeserializeObject<SourceServerTagSourceSettings>(document.Settings);
            
            if (migrationInfo.MigrateFromMajorVersion != settings.MajorVersion)
            {
                return null;
            }

            // Server tag settings are replaced wholesale by a fresh object built from an empty
            // string; nothing from the old settings is carried over.
            var targetDocument = new ServerTagSourceSettings(string.Empty);
                
            document.Settings = JsonConvert.SerializeObject(targetDocument, new JsonSerializerSettings());

            return document;
        }
    }
}
