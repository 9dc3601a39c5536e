/*
 * Reads the last-used tag state from the source database and rebuilds it as target objects: the
 * active tag controller, stopwatch tag, timer durations and pomodoro work and break tags. Each map
 * method makes one reader call and copies the fields into the matching target type. When the
 * reader returns null, the method returns null too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;

internal class LastTagMapper
{
  public static LastActiveTagController MapLastActiveTag(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourceLastActiveTagController source = sourceDatabaseReader.GetLastActiveTagController(cancellationToken);
    // A null here means there is no saved record, so null is passed back to the caller rather than
    // an empty object.
    if (source == null)
      return null;
    return new LastActiveTagController(source.Name);
  }

  public static LastStopwatchTag MapLastStopwatchTag(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourceLastStopwatchTag source = sourceDatabaseReader.GetLastStopwatchTag(cancellationToken);
    if (source == null)
      return null;
    return new LastStopwatchTag(source.Tags, source.Notes);
  }

  public static LastTimerDurations MapLastTimerDurations(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourceLastTimerDurations source = sourceDatabaseReader.GetLastTimerDurations(cancellationToken);
    if (source == null)
      return null;
    // The selector field starts out null. The first call builds a delegate bound to the shared
    // Instance and stores it, and later calls reuse that same delegate.
    Func<SourceLastDurationKeyValuePair, LastDurationKeyValuePair> selector = LastTagMapper.DurationPairConverter.CachedDurationSelector;
    if (selector == null)
    {
      selector = new Func<SourceLastDurationKeyValuePair, LastDurationKeyValuePair>(LastTagMapper.DurationPairConverter.Instance.ConvertPair);
      LastTagMapper.DurationPairConverter.CachedDurationSelector = selector;
    }
    // ToList forces the lazy Select to run now, so the result is a finished list that keeps the
    // source order.
    return new LastTimerDurations(source.DurationList.Select(selector).ToList());
  }

  public static LastPomodoroTag MapLastPomodoroTag(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourceLastPomodoroTag source = sourceDatabaseReader.GetLastPomodoroTag(cancellationToken);
    if (source == null)
      return null;
    // Work tags and notes go into one pair and break tags and notes into the other, and the order
    // of the pairs must stay the same.
    return new LastPomodoroTag(new TagNoteCombination(source.WorkTags, source.WorkNotes), new TagNoteCombination(source.BreakTags, source.BreakNotes));
  }

  [Serializable]
  internal sealed class DurationPairConverter
  {
    public static readonly LastTagMapper.DurationPairConverter Instance = new LastTagMapper.DurationPairConverter();
    public static Func<SourceLastDurationKeyValuePair, LastDurationKeyValuePair> CachedDurationSelector;

    internal LastDurationKeyValuePair ConvertPair(SourceLastDurationKeyValuePair item)
    {
      // The key and value are copied unchanged.
      return new LastDurationKeyValuePair(item.Key, item.Value);
    }
  }
}
