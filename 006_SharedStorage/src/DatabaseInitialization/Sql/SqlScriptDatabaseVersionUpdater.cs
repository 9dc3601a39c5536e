using System;
using System.Threading;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization.Sql
{
  /// <summary>
  /// ISqlDatabaseVersionUpdater implementation that executes sql script to upgrade database to this version.
  /// </summary>
  public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
  {
    /// <summary>
    /// Version to which database will be updated.
    /// </summary>
    public Version Version { get; }

    /// <summary>
    /// If database contains patch.
    /// </summary>
    public bool ContainsPatch { get; }

    private readonly string _script;

    private readonly string _patchScript;
    
    private readonly Action<IDatabaseQueryable, DatabaseRegistryTable> _afterUpgradeAction;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="version">Database version created from the provided update script.</param>
    /// <param name="script">Script to execute to perform database transition to this version.</param>
    /// <param name="patchScript">Script to patch database without changing its version.</param>
    /// <param name="afterUpgradeAction">Callback to invoke after upgrade execution.</param>
    public SqlScriptDatabaseVersionUpdater(Version version, string script, string patchScript = null, Action<IDatabaseQueryable, DatabaseRegistryTable> afterUpgradeAction = null)
    {
      Version = version;
      _script = script;
      _patchScript = patchScript;
      _afterUpgradeAction = afterUpgradeAction;
      ContainsPatch = !string.IsNullOrEmpty(patchScript);
    }

    /// <summary>
    /// Upgrades database.
    /// </summary> 
    public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
    {
      // The upgrade must run inside a transaction so the script, patch, callback and version row
      // are committed or discarded together.
      if (!(queryable is IDatabaseTransaction))
      {
        throw new ArgumentException("Queryable must be transactional.");
      }

      if (!string.IsNullOrEmpty(_script))
      {
        queryable.ExecuteScriptAsync(_script, CancellationToken.None).Wait();
      }

      // The patch script also runs as part of an upgrade, so patched content is present after a
      // fresh upgrade as well.
      Patch(queryable, databaseName);

      _afterUpgradeAction?.Invoke(queryable, registryTable);

      // The version row is written last, after all scripts and the callback have succeeded.
      return setDatabaseVersion(queryable, databaseName, Version, null, null);
    }

    /// <summary>
    /// Patch database.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="databaseName"></param>
    public virtual void Patch(IDatabaseQueryable queryable, string databaseName)
    {
      if (!(queryable is IDatabaseTransaction))
      {
        throw new ArgumentException("Queryable must be transactional.");
      }

      if (!string.IsNullOrEmpty(_patchScript))
      {
        queryable.ExecuteScriptAsync(_patchScript, CancellationToken.None).Wait();
      }
    }
  }
}
