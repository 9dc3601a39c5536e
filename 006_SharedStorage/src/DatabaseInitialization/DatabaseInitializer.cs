/*
 * Brings each configured database to the version its updaters support. The public InitializeAsync
 * repeats one pass until it succeeds, with a longer command timeout for the whole time. A pass
 * groups updaters by database and creates any database that is missing. It then locks each
 * database and either records its last use or upgrades it into a temporary backup, which replaces
 * the original once the whole group is done. Every lock taken is recorded in a shared list, so a
 * failed pass, or UninitializeAsync later, can release it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseInitialization
{
  /// <summary>
  /// Database initializer.
  /// </summary>
  public class DatabaseInitializer
  {
    private readonly IDatabaseUpdater[] _updaters;

    private readonly IDatabaseUpdateNotifier _databaseUpdateNotifier;

    /// <summary>
    /// Updaters whose database lock is held now. LockDatabaseAsync fills it and UnlockAllDatabases
    /// empties it.
    /// </summary>
    private readonly List<IDatabaseUpdater> _updatersWithLockedDatabase;

    /// <summary>
    /// Database initializer.
    /// </summary>
    public DatabaseInitializer(IDatabaseUpdater[] updaters, IDatabaseUpdateNotifier databaseUpdateNotifier = null)
    {
      _updaters = updaters;
      _databaseUpdateNotifier = databaseUpdateNotifier;
      _updatersWithLockedDatabase = new List<IDatabaseUpdater>();
    }

    /// <summary>
    /// Initializes asynchronously.
    /// </summary>
    public async Task<bool> InitializeAsync(TimeSpan? connectionRetryInterval, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();

      // The global default command timeout becomes 1800 seconds for the whole retry loop. The
      // finally block restores the old value however the method exits, cancellation included.
      var defaultDbCommandTimeout = Finkit.ManicTime.Shared.Database.DbCommandTimeout.Default;
      Finkit.ManicTime.Shared.Database.DbCommandTimeout.Default = 1800;// 30 mins

      try
      {
        // A pass that succeeds returns true and keeps its locks, which only UninitializeAsync
        // releases. A pass that returns false or throws falls through to cleanup and retry.
        while (true)
        {
          try
          {
            if (await InitializeAsync(cancellationToken).ConfigureAwait(false))
            {
              return true;
            }
          }
          catch (OperationCanceledException)
          {
            // Cancellation leaves at once and skips the unlock step below, so locks taken in this
            // pass stay in the list.
            throw;
          }
          catch (Exception ex)
          {
            Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.EmptyLine();
            Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Error(ex.ToString());
            Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.EmptyLine();
          }

          // Locks from the failed pass are released before the wait, so the next pass starts with
          // an empty list.
          await UnlockAllDatabases(cancellationToken).ConfigureAwait(false);

          // A null interval means only one attempt is made.
          if (!connectionRetryInterval.HasValue)
          {
            return false;
          }

          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info(
            $"Will retry in {connectionRetryInterval.Value.TotalSeconds} seconds.");
          // The delay observes the token, so cancelling while waiting throws instead of retrying.
          await Task.Delay(connectionRetryInterval.Value, cancellationToken).ConfigureAwait(false);
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info("Retrying...");
        }
      }
      finally
      {
        Finkit.ManicTime.Shared.Database.DbCommandTimeout.Default = defaultDbCommandTimeout;
      }
    }

    /// <summary>
    /// Uninitializes asynchronously.
    /// </summary>
    public async Task UninitializeAsync(TimeSpan? retryInterval, CancellationToken cancellationToken)
    {
      await UnlockAllDatabases(cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> InitializeAsync(CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();

      // Updaters are grouped by the provider's DatabaseKey, and the first updater's provider
      // stands for its group. Within a group only the first updater per DatabaseName is kept. For
      // example, A1 and A2 (both named A) plus B on one key become one entry holding A1 and B.
      var updatersByProvider = _updaters.GroupBy(u => u.Provider.DatabaseKey).ToDictionary(g =>
        g.First().Provider,
        g => g.GroupBy(i => i.DatabaseName).Select(g1 => g1.First()).ToArray());

      var updaterProvidersWithNewlyCreatedDatabases = new HashSet<IDatabaseUpdaterProvider>();
      foreach (var providerUpdaters in updatersByProvider)
      {
        Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info("Connecting to database '" + providerUpdaters.Key.DatabaseName + "'...");
        if (providerUpdaters.Key.DatabaseExists())
        {
          // There is at most one backup per database. The first updater that needs an upgrade
          // creates it, and later updaters upgrade that same backup. It is switched in only after
          // every updater in the group succeeds, so an early return false leaves the original
          // database as it was.
          IDatabaseUpdaterProvider backup = null;
          foreach (var updater in providerUpdaters.Value)
          {
            // The error check runs before locking, so a database that reports errors fails the
            // pass without this updater taking a lock.
            if (HasErrors(updater))
            {
              return false;
            }

            if (!await LockDatabaseAsync(updater, cancellationToken).ConfigureAwait(false))
            {
              return false;
            }

            var checkResult = updater.CheckDatabaseVersion(updater.Provider);

            switch (checkResult)
            {
              case Sql.DatabaseVersionCheckResult.UpgradeNotNeeded:
                await updater.SetLastUseAsync(backup ?? updater.Provider, cancellationToken).ConfigureAwait(false);
                break;
              case Sql.DatabaseVersionCheckResult.UpgradeNeeded:
                _databaseUpdateNotifier?.UpgradeStarted();

                if (backup == null)
                {
                  backup = updater.Provider.CreateTemporaryDatabaseBackup();
                }

                await updater.EnsureDatabaseUpdatedAsync(backup, cancellationToken).ConfigureAwait(false);
                break;
              case Sql.DatabaseVersionCheckResult.IncompatibleVersion:
                Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Error("Database '" + updater.DatabaseName +
                                                            "' has invalid database version. Please use the latest version of ManicTime Server to connect to this database.");
                return false;
              default:
                throw new ArgumentOutOfRangeException(nameof(checkResult), checkResult, "Invalid check result.");
            }
          }

          if (backup != null)
          {
            providerUpdaters.Key.SwitchDatabaseWithTemporaryBackup(backup);
          }

          backup = null;
        }
        else
        {
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info("Database does not exist. Creating...",
            Finkit.ManicTime.Shared.ConsoleWriting.ConsoleLineEnding.LineStart);
          providerUpdaters.Key.CreateDatabase();
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info(" created.");

          updaterProvidersWithNewlyCreatedDatabases.Add(providerUpdaters.Key);

          foreach (var updater in providerUpdaters.Value)
          {
            if (!await LockDatabaseAsync(updater, cancellationToken).ConfigureAwait(false))
            {
              return false;
            }

            // A newly created database gets no version check and no backup. Its update runs with
            // CancellationToken.None, so the caller's token cannot interrupt it.
            await updater.EnsureDatabaseUpdatedAsync(updater.Provider, CancellationToken.None).ConfigureAwait(false);
          }
        }
      }

      _databaseUpdateNotifier?.DatabaseInitializationCompleted();

      return true;
    }

    /// <summary>
    /// A null error means the database is usable. Any other value is printed and makes the pass
    /// fail.
    /// </summary>
    private bool HasErrors(IDatabaseUpdater updater)
    {
      var error = updater.Provider.CheckDatabaseForErrors();
      if (error == null)
      {
        return false;
      }

      Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Error(error);
      return true;
    }

    private async Task<bool> LockDatabaseAsync(IDatabaseUpdater updater, CancellationToken cancellationToken)
    {
      const int retryCount = 3;
      const int retryDelayMs = 3000;

      // i runs from 0 to 3, which gives one attempt plus three retries, each retry preceded by
      // 3000 ms. A database that never locks costs four attempts and nine seconds of waiting. A
      // false result or an exception both count as a failed attempt. The delay is outside the try,
      // so cancellation during it propagates.
      for (var i = 0; i <= retryCount; i++)
      {
        if (i != 0)
        {
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info($"Retry {i}/{retryCount} in {retryDelayMs / 1000} seconds...");
          await Task.Delay(retryDelayMs, cancellationToken).ConfigureAwait(false);
        }

        try
        {
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info("Locking database '" + updater.DatabaseName + "'...",
            Finkit.ManicTime.Shared.ConsoleWriting.ConsoleLineEnding.LineStart);

          if (await updater.LockDatabaseAsync(cancellationToken).ConfigureAwait(false))
          {
            Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info(" locked.");
            _updatersWithLockedDatabase.Add(updater);
            return true;
          }
        }
        catch (Exception ex)
        {
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Error(ex.ToString());
        }
      }

      return false;
    }

    private async Task UnlockAllDatabases(CancellationToken cancellationToken)
    {
      // The loop iterates over a copy because entries are removed from the list inside it.
      foreach (var updater in _updatersWithLockedDatabase.ToArray())
      {
        // Cancellation stops between databases, and the ones not yet reached stay listed for a
        // later call.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info("Unlocking database '" + updater.DatabaseName + "'...",
            Finkit.ManicTime.Shared.ConsoleWriting.ConsoleLineEnding.LineStart);
          await updater.Provider.CloseConnectionPoolAsync(cancellationToken).ConfigureAwait(false);
          await updater.UnlockDatabaseAsync(cancellationToken).ConfigureAwait(false);
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Info(" unlocked.");
        }
        catch (Exception ex)
        {
          Finkit.ManicTime.Shared.ConsoleWriting.ConsoleWriter.Error(ex.ToString());
        }

        // The entry is removed even when closing or unlocking threw, so a failed unlock is logged
        // once and never repeated.
        _updatersWithLockedDatabase.Remove(updater);
      }
    }
  }
}
