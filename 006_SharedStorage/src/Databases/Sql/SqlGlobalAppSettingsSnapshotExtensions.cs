/*
 * Looks up database settings in app configuration by trying a chain of roots, most specific first,
 * and builds connection info from the first root that has a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
    public static class SqlGlobalAppSettingsSnapshotExtensions
    {
        public static SqlConnectionInfo GetConnectionInfo(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string? databaseName, string? databaseType)
        {
            var (root, connectionSettings) = GetDatabaseSettingOrDefault<ConnectionSettingsDto>(appSettingsSnapshot, databaseName, databaseType);

            var connectionString = connectionSettings?.ConnectionString;
            var password = connectionSettings?.Password;
            // Pool info exists only when a pool section was found; it is named after the matching
            // root, with "(root)" standing for the empty root, and its idle time is read as
            // seconds.
            var connectionPool = connectionSettings?.ConnectionPool != null
                ? new SqlConnectionPoolInfo(
                    string.IsNullOrEmpty(root) ? "(root)" : root,
                    connectionSettings.ConnectionPool.MinConnections,
                    connectionSettings.ConnectionPool.MaxConnections,
                    connectionSettings.ConnectionPool.MaxConnectionIdleTime == null
                        ? (TimeSpan?) null
                        : TimeSpan.FromSeconds(connectionSettings.ConnectionPool.MaxConnectionIdleTime.Value))
                : null;

            return new SqlConnectionInfo(connectionString, password, connectionPool);
        }

        public static string? GetDatabaseSetting(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string? databaseName, string? databaseType, string settingName)
        {
            return GetDatabaseSettingOrDefault<string>(appSettingsSnapshot, databaseName, databaseType, settingName).value;
        }

        private static (string root, T? value) GetDatabaseSettingOrDefault<T>(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string? databaseName, string? databaseType, string? settingName = null)
            where T : class
        {
            // Dots are trimmed so an empty root or null setting name leaves no stray separator:
            // root "" with setting "schema" gives "database.schema", and root "timeline" with no
            // setting gives "timeline.database".
            string GetSettingPath(string root) => (root + ".database." + settingName).Trim('.');

            // Roots are enumerated lazily, so Get stops at the first non-null value; if none
            // matches, the default tuple (null, null) is returned and GetConnectionInfo builds an
            // info of nulls.
            return GetRoots(databaseName, databaseType).Select(root => (root, appSettingsSnapshot.Get<T>(GetSettingPath(root)))).FirstOrDefault(x => x.Item2 != null);
        }

        private static IEnumerable<string> GetRoots(string? databaseName, string? databaseType)
        {
            // Order is database name, then database type when given, then the empty root, which
            // reads the top-level database section.
            yield return databaseName!.ToCamelCase();

            if (databaseType != null)
                yield return databaseType.ToCamelCase();

            yield return "";
        }
    }
}
