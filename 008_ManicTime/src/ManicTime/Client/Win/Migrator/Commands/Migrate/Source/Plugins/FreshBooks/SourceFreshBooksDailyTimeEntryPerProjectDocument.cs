/*
 * Plain document that keeps a string array of plug-in owned time entry ids beside two string
 * values, Index1 and Index2.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
    public class SourceFreshBooksDailyTimeEntryPerProjectDocument
    {
        public string[] PluginOwnedTimeEntryIds { get; set; }
        public string Index1 { get; set; }
        public string Index2 { get; set; }
    }
}
