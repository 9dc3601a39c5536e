/*
 * TagShortcut carries the tags, notes and key of one shortcut. TagShortcutMapper reads the source
 * shortcuts through the reader and copies each one, in the reader's order, into a new TagShortcut;
 * the result holds one entry per source shortcut.
 */
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts
{
  public class TagShortcut
  {
    public string[] Tags { get; set; }
    public string Notes { get; set; }
    public char Key { get; set; }
  }
}

internal class TagShortcutMapper
{
  public static TagShortcut[] MapTagShortcuts(SourceDatabaseReader reader , CancellationToken ct)
  {
    IEnumerable < SourceTagShortcut > sources = reader.GetTagShortcuts(ct);

    // ToArray runs the whole enumeration here, so the reader is fully read before the method
    // returns.
    return sources.Select(source => new TagShortcut()
    {
      Tags = source.TagGroups,
      Notes = source.Notes,
      Key = source.Key
    }).ToArray();
  }

}
