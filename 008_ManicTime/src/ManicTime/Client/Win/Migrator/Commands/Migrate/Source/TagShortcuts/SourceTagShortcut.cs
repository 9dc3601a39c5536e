/*
 * Tag shortcut: the tag groups and notes that a single character key applies.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts
{
    public class SourceTagShortcut
    {
        public string[] TagGroups { get; set; }
        public string Notes { get; set; }
        public char Key { get; set; }
    }
}
