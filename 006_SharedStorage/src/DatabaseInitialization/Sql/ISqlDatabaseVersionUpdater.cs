/*
 * Declares one versioned upgrade step that returns the resulting version row, an optional patch
 * step, and the SetDatabaseVersion callback type that Upgrade receives.
 */
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;
using System;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public interface ISqlDatabaseVersionUpdater
    {
        Version Version { get; }
        bool ContainsPatch { get; }
        DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion);
        void Patch(IDatabaseQueryable queryable, string databaseName);
    }

    /// <summary>
    /// Passed into Upgrade so a step can write a version with details and a timestamp and get the
    /// written row back.
    /// </summary>
    public delegate DatabaseVersionRow SetDatabaseVersion(IDatabaseQueryable queryable, string databaseName, Version version, string details, RandomSequence currentTimestamp);
}
