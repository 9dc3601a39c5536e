/*
 * Manages one named SQL database: an exclusive lock stored as a registry row, a check of its
 * schema version, and the running of version upgraders. LockDatabaseAsync must be called first. It
 * loads the version and last-use rows into a cached snapshot and sets the flag that
 * CheckDatabaseVersion and EnsureDatabaseUpdatedAsync require. An update runs every applicable
 * upgrader on one queryable and commits once at the end, recording last use after each step.
 * UnlockDatabaseAsync deletes the lock row when this process owns it or when the row has no value.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.ConsoleWriting;
using Finkit.ManicTime.Shared.Database;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.DatabaseInitialization.Locking;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
  /// <summary>
  /// Database updater for SQL databases.
  /// </summary>
  public class SqlDatabaseUpdater : IDatabaseUpdater
  {
    private readonly DatabaseVersionTable _databaseVersionTable;

    private readonly DatabaseRegistryTable _databaseRegistryTable;

    private readonly IDatabaseLockProvider _databaseLockProvider;

    private readonly ISqlDatabaseVersionUpdater[] _updaters;

    /// <summary>
    /// Snapshot read in LockDatabaseAsync. The version and update methods use it without reading
    /// again, and upgrades do not refresh it.
    /// </summary>
    private SqlDatabaseInfo _databaseInfo;

    /// <summary>
    /// For a database named Main the key is Database/Main/Lock.
    /// </summary>
    private readonly string _lockRegistryKey;

    /// <summary>
    /// A successful LockDatabaseAsync sets this flag and UnlockDatabaseAsync clears it.
    /// </summary>
    private bool _databaseLocked;

    /// <summary>
    /// Database updater provider.
    /// </summary>
    public IDatabaseUpdaterProvider Provider { get; }

    /// <summary>
    /// Database name (not connection dependent, schema for MySql).
    /// </summary>
    public string DatabaseName { get; }

    public SqlDatabaseUpdater(ISqlDatabaseUpdaterProviderFactory providerFactory,
      DatabaseVersionTable databaseVersionTable, DatabaseRegistryTable databaseRegistryTable,
      SqlConnectionInfo connectionInfo, IDatabaseLockProvider databaseLockProvider, string databaseName,
      params ISqlDatabaseVersionUpdater[] updaters)
    {
      _databaseVersionTable = databaseVersionTable;
      _databaseRegistryTable = databaseRegistryTable;
      _databaseLockProvider = databaseLockProvider;
      DatabaseName = databaseName;
      _updaters = updaters;
      Provider = providerFactory.Create(connectionInfo);
      _lockRegistryKey = "Database/" + databaseName + "/Lock";
    }

    /// <summary>
    /// Checks database version.
    /// </summary>
    public DatabaseVersionCheckResult CheckDatabaseVersion(IDatabaseUpdaterProvider provider)
    {
      AssertDatabaseLocked();

      // The last updater is reported as the supported version, so the array is read as oldest to
      // newest. Last() throws if the array is empty.
      ConsoleWriter.Info($"Current version: {_databaseInfo.LatestVersionRow?.Version}; " +
                         $"Supported version: {_updaters.Last().Version}; " + $"Last use version: " +
                         $"{_databaseInfo.LastUseRow?.Details.DatabaseVersion}");
      
      // The provider reaches the verdict (not needed, needed or incompatible) from the cached rows
      // and the full updater list.
      return provider.CheckDatabaseVersion(_databaseInfo.LatestVersionRow, _databaseInfo.LastUseRow, _updaters);
    }

    /// <summary>
    /// Ensures database updated asynchronously.
    /// </summary>
    public async Task EnsureDatabaseUpdatedAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken)
    {
      AssertDatabaseLocked();

      // When the provider selects no updaters, nothing is opened or written.
      var upgradeVersions = provider.GetUpgraders(_databaseInfo.LatestVersionRow, _databaseInfo.LastUseRow, _updaters);

      if (upgradeVersions.Any())
      {
        // All steps share one queryable, and CommitUpdate runs only after the last one. An
        // exception from any step therefore leaves before the commit.
        using (var queryable = provider.StartUpdate())
        {
          var latestVersionRow = _databaseInfo.LatestVersionRow;
          var lastUseRow = _databaseInfo.LastUseRow;

          foreach (var upgradeVersion in upgradeVersions)
          {
            // Versions above the latest recorded row are upgraded. Others are patched only if they
            // carry a patch, but they still get a last-use write. For example, with the latest row
            // at 3.0 and upgraders 3.0 (with patch) and 4.0, 3.0 is patched and 4.0 is upgraded. A
            // null latest row upgrades every version.
            if (latestVersionRow == null || upgradeVersion.Version > latestVersionRow.Version)
            {
              try
              {
                ConsoleWriter.Info($"Upgrading database to version {upgradeVersion.Version}...",
                  ConsoleLineEnding.LineStart);
                // Upgrade returns the new latest row, and later versions are compared against it.
                // The callback blocks on Result because its signature must return the row
                // synchronously.
                latestVersionRow = upgradeVersion.Upgrade(queryable, _databaseRegistryTable, DatabaseName,
                  latestVersionRow, (queryableUsed, databaseName, version, details, currentTimestamp) =>
                    _databaseVersionTable.SetAsync(queryableUsed, _databaseRegistryTable, databaseName, version,
                      details, currentTimestamp, cancellationToken).Result);
              }
              catch (Exception ex)
              {
                throw new InvalidOperationException(
                  $"Error upgrading database to version {upgradeVersion.Version}", ex);
              }
            }
            else if (upgradeVersion.ContainsPatch)
            {
              try
              {
                ConsoleWriter.Info($"Patching database version {upgradeVersion.Version}...",
                  ConsoleLineEnding.LineStart);
                upgradeVersion.Patch(queryable, DatabaseName);
              }
              catch (Exception ex)
              {
                throw new InvalidOperationException($"Error patching database version {upgradeVersion.Version}",
                  ex);
              }
            }

            ConsoleWriter.Info(" complete.");
            // Each last-use write is passed the previous last-use row's timestamp, and the row it
            // returns supplies the next one.
            lastUseRow = await SetLastUseAsync(queryable, upgradeVersion.Version, lastUseRow?.Timestamp,
              cancellationToken);
          }

          provider.CommitUpdate(queryable);
        }
      }
    }

    /// <summary>
    /// Reads the rows again on a fresh connection instead of using the snapshot, then records last
    /// use at the newest supported version. It does not check the lock flag.
    /// </summary>
    public async Task SetLastUseAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken)
    {
      using (var connection = Provider.OpenConnection())
      {
        var databaseInfo = GetDatabaseInfo(connection);
        await SetLastUseAsync(connection, _updaters.Last().Version, databaseInfo.LastUseRow?.Timestamp, cancellationToken)
          .ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Locks database.
    /// </summary>
    public async Task<bool> LockDatabaseAsync(CancellationToken cancellationToken)
    {
      // Every call reads the snapshot again, so a retry sees the current state.
      CreateDatabaseInfo(Provider);

      // A database without the registry first gets one in its own committed update, because the
      // lock row lives in that registry.
      if (!_databaseInfo.IsVersionTableInitialized)
      {
        InitializeRegistry(Provider, DatabaseName);
      }

      using (var connection = Provider.OpenConnection())
      {
        var existingLock = _databaseRegistryTable.GetByKey(connection, _lockRegistryKey);

        // There are three outcomes. A lock this process already owns is reused without a write. A
        // missing value or a dead owner is replaced by a new lock that is passed the old row's
        // timestamp, or null. A live foreign owner fails the call and leaves the flag unset.
        if (_databaseLockProvider.IsLockOwnedByMe(existingLock?.Value))
        {
          ApplicationLog.WriteInfo(
            $"Database '{DatabaseName}' lock found and owned by me. [{existingLock?.Value}]");
        }
        else if (existingLock?.Value == null ||
                 !await _databaseLockProvider.IsLockOwnerAliveAsync(existingLock.Value, cancellationToken)
                   .ConfigureAwait(false))
        {
          ApplicationLog.WriteInfo(existingLock?.Value == null
            ? $"Database '{DatabaseName}' lock not found."
            : $"Database '{DatabaseName}' lock found but owner not alive. [{existingLock.Value}]");

          var lockInfo = _databaseLockProvider.CreateLock();

          await _databaseRegistryTable.SetAsync(connection, _lockRegistryKey, lockInfo, existingLock?.Timestamp,
              cancellationToken)
            .ConfigureAwait(false);

          ApplicationLog.WriteInfo($"Database '{DatabaseName}' locked.");
        }
        else
        {
          ConsoleWriter.Error(
            $"Database '{DatabaseName}' lock found and owner alive. Cannot lock database. [{existingLock}]");
          return false;
        }
      }

      _databaseLocked = true;
      return true;
    }

    /// <summary>
    /// Unlocks database.
    /// </summary>
    public async Task UnlockDatabaseAsync(CancellationToken cancellationToken)
    {
      using (var connection = Provider.OpenConnection())
      {
        var existingLock = _databaseRegistryTable.GetByKey(connection, _lockRegistryKey);
        // If there is no row, there is nothing to delete. A row owned by someone else throws and
        // leaves the flag set. A row with a null value or owned by this process is deleted.
        if (existingLock == null)
        {
          ApplicationLog.WriteInfo($"Lock not found for database '{DatabaseName}'. No need to unlock.");
        }
        else if (existingLock.Value != null && !_databaseLockProvider.IsLockOwnedByMe(existingLock.Value))
        {
          throw new InvalidOperationException(
            $"Lock found for database '{DatabaseName}' and not owned by me. Database not unlocked. [{existingLock}]");
        }
        else
        {
          await _databaseRegistryTable.DeleteAsync(connection, _lockRegistryKey, existingLock.Timestamp,
              cancellationToken)
            .ConfigureAwait(false);
        }
      }

      _databaseLocked = false;
    }

    private async Task<DatabaseLastUseRow> SetLastUseAsync(IDatabaseQueryable queryable, Version databaseVersion,
      RandomSequence currentTimestamp, CancellationToken cancellationToken)
    {
      // The details hold the database version as text and the running application's name and
      // version.
      var lastUseDetails = new DatabaseLastUseDetails(databaseVersion.ToString(),
        SystemInfo.Current.ApplicationName, SystemInfo.Current.ApplicationVersion.ToString());

      return await _databaseVersionTable.SetLastUseAsync(queryable, _databaseRegistryTable, DatabaseName,
          lastUseDetails, currentTimestamp, cancellationToken)
        .ConfigureAwait(false);
    }

    private void InitializeRegistry(IDatabaseUpdaterProvider provider, string databaseName)
    {
      using (var queryable = provider.StartUpdate())
      {
        // Blocks on the registry setup and commits it at once, apart from any later upgrade.
        _databaseRegistryTable.InitializeAsync(queryable, CancellationToken.None).Wait();
        provider.CommitUpdate(queryable);
      }

      ApplicationLog.WriteInfo("Registry initialized for database '{0}'.", databaseName);
    }

    private void CreateDatabaseInfo(IDatabaseUpdaterProvider provider)
    {
      using (var connection = provider.OpenConnection())
      {
        _databaseInfo = GetDatabaseInfo(connection);
      }

      ApplicationLog.WriteInfo($"Database '{DatabaseName}': " +
                               $"Required version: {_updaters.Last().Version}; " +
                               $"Actual version: {_databaseInfo.LatestVersionRow?.Version}; " +
                               $"Last use: {_databaseInfo.LastUseRow?.Details}");
    }

    private SqlDatabaseInfo GetDatabaseInfo(IDatabaseQueryable queryable)
    {
      // If the registry is not initialized, no version rows are read. Both rows are null and the
      // flag is false, which makes LockDatabaseAsync create the registry.
      if (!_databaseRegistryTable.IsInitializedAsync(queryable, CancellationToken.None).Result)
      {
        return new SqlDatabaseInfo(false, null, null);
      }

      var latestVersionRow = _databaseVersionTable.GetLatest(queryable, _databaseRegistryTable, DatabaseName);
      var lastUsedRow = _databaseVersionTable.GetLastUse(queryable, _databaseRegistryTable, DatabaseName);
      return new SqlDatabaseInfo(true, latestVersionRow, lastUsedRow);
    }

    private void AssertDatabaseLocked()
    {
      if (!_databaseLocked)
      {
        throw new InvalidOperationException($"Database '{DatabaseName}' must be locked.");
      }
    }

    /// <summary>
    /// Immutable snapshot of whether the registry exists, plus the latest version row and the
    /// last-use row, either of which may be null.
    /// </summary>
    private class SqlDatabaseInfo
    {
      public bool IsVersionTableInitialized { get; }

      public DatabaseVersionRow LatestVersionRow { get; }

      public DatabaseLastUseRow LastUseRow { get; }

      public SqlDatabaseInfo(bool isVersionTableInitialized, DatabaseVersionRow latestVersionRow,
        DatabaseLastUseRow lastUseRow)
      {
        IsVersionTableInitialized = isVersionTableInitialized;
        LatestVersionRow = latestVersionRow;
        LastUseRow = lastUseRow;
      }
    }
  }
}
