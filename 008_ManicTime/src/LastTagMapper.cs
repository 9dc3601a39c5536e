using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;

/// <summary>
/// Maps each piece of last-used tag state from the source database into its target type. Every
/// method returns null when the source has no such record, so callers must handle null per item.
/// </summary>
internal class LastTagMapper
{
  public static LastActiveTagController MapLastActiveTag(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourceLastActiveTagController local = aty.ggv(sourceDatabaseReader, cancellationToken);
    if (local == null)
      return (LastActiveTagController) null;
    // The controller is built only from the source record; the null check above means this never
    // receives a null record.
    return aua.ggz(atz.ggx(local));
  }

  public static LastStopwatchTag MapLastStopwatchTag(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourceLastStopwatchTag local = aub.ghb(sourceDatabaseReader, cancellationToken);
    if (local == null)
      return (LastStopwatchTag) null;
    // Both arguments come from the same source record, so a single read feeds the whole target
    // object.
    return aue.ghh(auc.ghd(local), aud.ghf(local));
  }

  public static LastTimerDurations MapLastTimerDurations(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourceLastTimerDurations local = auf.ghj(sourceDatabaseReader, cancellationToken);
    if (local == null)
      return (LastTimerDurations) null;
    List<SourceLastDurationKeyValuePair> list = aug.ghl(local);
    // The selector delegate is created once and stored in a static field, so later calls reuse it
    // instead of allocating a new delegate.
    Func<SourceLastDurationKeyValuePair, LastDurationKeyValuePair> selector = LastTagMapper.DurationPairConverter.CachedDurationSelector;
    if (selector == null)
    {
      selector = new Func<SourceLastDurationKeyValuePair, LastDurationKeyValuePair>(LastTagMapper.DurationPairConverter.Instance.ConvertPair);
      LastTagMapper.DurationPairConverter.CachedDurationSelector = selector;
    }
    // Pairs keep their source order; an empty source list yields an empty target list, not null.
    return auh.ghn(((IEnumerable<SourceLastDurationKeyValuePair>) list).Select<SourceLastDurationKeyValuePair, LastDurationKeyValuePair>(selector).ToList<LastDurationKeyValuePair>());
  }

  public static LastPomodoroTag MapLastPomodoroTag(SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
  {
    SourceLastPomodoroTag local = aui.ghp(sourceDatabaseReader, cancellationToken);
    if (local == null)
      return (LastPomodoroTag) null;
    // Two values are each built from a pair of fields of the same source record and then combined
    // into one tag.
    return auo.gib(aul.ghv(auj.ghr(local), auk.ght(local)), aul.ghv(aum.ghx(local), aun.ghz(local)));
  }

  [Serializable]
  internal sealed class DurationPairConverter
  {
    /// <summary>
    /// Single shared instance whose ConvertPair method backs the cached selector.
    /// </summary>
    public static readonly LastTagMapper.DurationPairConverter Instance = aup.gid();
    public static Func<SourceLastDurationKeyValuePair, LastDurationKeyValuePair> CachedDurationSelector;

    internal LastDurationKeyValuePair ConvertPair(SourceLastDurationKeyValuePair item)
    {
      return aus.gij(auq.gif(item), aur.gih(item));
    }
  }
}
