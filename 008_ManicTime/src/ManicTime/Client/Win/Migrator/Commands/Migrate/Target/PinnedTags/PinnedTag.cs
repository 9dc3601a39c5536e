/*
 * Turns source pinned tags into target PinnedTag objects, which are plain holders of tags, notes
 * and a pin position. The conversion adds the Billable label for billable entries and stores empty
 * notes as null. LastActiveTagController holds a single name, which is set at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using Finkit.ManicTime.Shared.Tags.Labels;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags
{
  public class PinnedTag
  {
    private string[] tags;
    private string notes;
    private int pinIndex;

    public string[] Tags
    {
      get
      {
        return this.tags;
      }
      set
      {
        this.tags = value;
      }
    }

    public string Notes
    {
      get
      {
        return this.notes;
      }
      set
      {
        this.notes = value;
      }
    }

    public int PinIndex
    {
      get
      {
        return this.pinIndex;
      }
      set
      {
        this.pinIndex = value;
      }
    }
  }
}

internal class PinnedTagMapper
{
  public static PinnedTag[] MapPinnedTags(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourcePinnedTag[] sourcePinnedTags = sourceDatabaseReader.GetPinnedTags(cancellationToken);
    // A null from the reader gives null here, and an empty array gives an empty array.
    if (sourcePinnedTags == null)
      return null;
    return sourcePinnedTags.Select(ConvertPinnedTag).ToArray();
  }

  private static PinnedTag ConvertPinnedTag(SourcePinnedTag sourcePinnedTag)
  {
    // The tags are copied into a new list so that adding a label does not change the source array.
    // For example, tags ["A"] with IsBillable set to true become ["A", Billable].
    List<string> tags = sourcePinnedTag.Tags.ToList();
    if (sourcePinnedTag.IsBillable)
      tags.Add(TagLabels.Billable);
    // An empty string and null both end up as null notes, while PinIndex is copied as it is.
    return new PinnedTag { Tags = tags.ToArray()
    , 
    Notes = (string.IsNullOrEmpty(sourcePinnedTag.Notes) ? null : sourcePinnedTag.Notes)
    , 
    PinIndex = sourcePinnedTag.PinIndex };
  }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
  public class LastActiveTagController
  {
    private string name;

    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }

    public LastActiveTagController(string name)
    {
      this.Name = name;
    }
  }
}
