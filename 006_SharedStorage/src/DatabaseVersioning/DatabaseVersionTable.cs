/*
 * Stores database versions and last-use records in the shared registry table, each under a
 * slash-separated key: Database/{name}/Version/{version}, with details as the value, or
 * Database/{name}/LastUse, with JSON details. Writes go through the registry's SetAsync, and the
 * entry it returns is parsed back into a row. Reads fetch entries by exact key or by key prefix
 * and parse each key; an entry whose key lacks the expected shape becomes null.
 */
namespace Shared.Storage.DatabaseVersioning
{
    using Databases;
    using DatabaseRegistry;
    using Finkit.ManicTime.Shared;
    using Newtonsoft.Json;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class DatabaseVersionTable
    {
        private const string DatabaseKeyPrefixPart = "Database";
        private const string DatabaseKeyVersionPart = "Version";

        /// <summary>
        /// Picks the highest Version among rows whose parsed name equals databaseName, comparing by
        /// component: 1.10 beats 1.2. The bare Database/{name} entry and the three-part LastUse key
        /// also match the prefix but parse to null and are filtered out. Returns null when nothing
        /// remains.
        /// </summary>
        public DatabaseVersionRow GetLatest(IDatabaseQueryable queryable, DatabaseRegistryTable registry, string databaseName)
        {
            // The prefix has no trailing slash, so it also matches names that merely start with
            // databaseName; those rows are dropped by their parsed name.
            return registry
                .GetByKeyStart(queryable, FormatDatabaseVersionKey(databaseName, null))
                .Select(CreateVersionRow)
                .Where(r => r != null && r.Name == databaseName)
                .OrderByDescending(r => r.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// A null registry entry yields null, as does a key that does not split into three parts.
        /// </summary>
        public DatabaseLastUseRow GetLastUse(IDatabaseQueryable queryable, DatabaseRegistryTable registry, string databaseName)
        {
            return CreateLastUseRow(registry.GetByKey(queryable, FormatDatabaseLastUseKey(databaseName)));
        }

        public async Task<DatabaseVersionRow> SetAsync(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registry,
            string databaseName,
            Version version,
            string details, 
            RandomSequence currentTimestamp,
            CancellationToken cancellationToken)
        {
            // The row is built from the entry the registry returns, so its timestamp and update
            // time are the registry's values.
            var createdRegistryEntry = await registry
                .SetAsync(queryable, FormatDatabaseVersionKey(databaseName, version), details, currentTimestamp, cancellationToken)
                .ConfigureAwait(false);
            return CreateVersionRow(createdRegistryEntry);
        }

        public async Task<DatabaseLastUseRow> SetLastUseAsync(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registry,
            string databaseName,
            DatabaseLastUseDetails details,
            RandomSequence currentTimestamp,
            CancellationToken cancellationToken)
        {
            string value = JsonConvert.SerializeObject(details, Finkit.ManicTime.Shared.Json.JsonSettings.Default);
            var createdRegistryEntry = await registry
                .SetAsync(queryable, FormatDatabaseLastUseKey(databaseName), value, currentTimestamp, cancellationToken)
                .ConfigureAwait(false);
            return CreateLastUseRow(createdRegistryEntry);
        }

        private DatabaseVersionRow CreateVersionRow(DatabaseRegistryEntry registryEntry)
        {
            // A two-part key such as Database/Core parses successfully with a null version, so the
            // extra null check is what turns it into no row.
            if (!TryParseDatabaseVersionKey(registryEntry.Key, out string databaseName, out Version version) || version == null)
                return null;

            return new DatabaseVersionRow(databaseName, version, registryEntry.Value, registryEntry.Timestamp, registryEntry.UpdatedUtcTime);
        }

        private DatabaseLastUseRow CreateLastUseRow(DatabaseRegistryEntry registryEntry)
        {
            if (registryEntry == null)
                return null;

            if (!TryParseDatabaseLastUseKey(registryEntry.Key, out string databaseName))
                return null;

            var details = JsonConvert.DeserializeObject<DatabaseLastUseDetails>(registryEntry.Value);

            return new DatabaseLastUseRow(databaseName, details, registryEntry.Timestamp, registryEntry.UpdatedUtcTime);
        }

        /// <summary>
        /// With a version, Core and 1.2.0 give Database/Core/Version/1.2.0; with a null version the
        /// result is just the search prefix Database/Core.
        /// </summary>
        private string FormatDatabaseVersionKey(string databaseName, Version version)
        {
            if (version != null)
                return $"{DatabaseKeyPrefixPart}/{databaseName}/{DatabaseKeyVersionPart}/{version}";

            return $"{DatabaseKeyPrefixPart}/{databaseName}";
        }

        private string FormatDatabaseLastUseKey(string databaseName)
        {
            return $"{DatabaseKeyPrefixPart}/{databaseName}/LastUse";
        }

        private bool TryParseDatabaseVersionKey(string key, out string databaseName, out Version version)
        {
            databaseName = null;
            version = null;

            var keyParts = key.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries);
            // Only the two-part prefix shape or the four-part version shape passes; empty segments
            // are dropped, so a name containing a slash yields extra parts.
            if (!keyParts.Length.IsAnyOf(2, 4) || keyParts[0] != DatabaseKeyPrefixPart)
                return false;

            if (keyParts.Length == 4)
            {
                if (keyParts[2] != DatabaseKeyVersionPart || !Version.TryParse(keyParts[3], out version))
                    return false;
            }

            databaseName = keyParts[1];
            return true;
        }

        private bool TryParseDatabaseLastUseKey(string key, out string databaseName)
        {
            databaseName = null;

            var keyParts = key.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries);
            // Only the part count is checked, so any three-part key is read as a last-use key,
            // with its middle part as the name.
            if (keyParts.Length != 3)
                return false;

            databaseName = keyParts[1];
            return true;
        }
    }
}
