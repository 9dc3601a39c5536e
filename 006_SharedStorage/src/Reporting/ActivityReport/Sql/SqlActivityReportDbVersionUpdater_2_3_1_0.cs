using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportDbVersionUpdater_2_3_1_0 : ISqlDatabaseVersionUpdater
    {
        private readonly HashAlgorithm _hashAlgorithm;
        /// <summary>
        /// This name is inserted as-is into the select and both updates, so it must name a column
        /// that exists in both Ar_CommonGroupList and Ar_GroupList.
        /// </summary>
        private readonly string _keyColumnName;

        public SqlActivityReportDbVersionUpdater_2_3_1_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;

            // Any exception while creating the CryptoServiceProvider variant is logged, and
            // SHA256Managed is used instead. Both produce the same SHA-256 digest.
            try
            {
                _hashAlgorithm = new SHA256CryptoServiceProvider();
            }
            catch
            {
                ApplicationLog.WriteInfo("Hash algorithm is not FIPS compliant.");
                _hashAlgorithm = new SHA256Managed();
            }
        }

        public Version Version { get; } = new Version(2, 3, 1, 0);

        public bool ContainsPatch { get; } = true;

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }
            // This version has no upgrade script, so Upgrade only patches data and then records
            // the version.
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            // Under SQL's <> rules, rows whose key column or Name is NULL are not selected, so
            // CreateKeyHash never receives a null Name here. The list is materialized before the
            // same table is updated.
            foreach (var common in queryable.EnumerateValues("select CommonId, Name from Ar_CommonGroupList where " + _keyColumnName + " <> Name")
                .Select(row => new { CommonId = row[0].AsInt32(), Name = row[1].AsString() })
                .ToArray())
            {
                // One parameter array serves both updates. The Ar_GroupList statement does not
                // reference UpperKey.
                var parameters = new[]
                {
                    DbQueryParameter.Create("KeyHash", CreateKeyHash(common.Name)),
                    DbQueryParameter.Create("Key", common.Name),
                    DbQueryParameter.Create("UpperKey", ToUpperKey(common.Name)),
                    DbQueryParameter.Create("CommonId", common.CommonId)
                };
                queryable.ExecuteNonQueryAsync(
                    "update Ar_CommonGroupList set KeyHash = @KeyHash, " + _keyColumnName + " = @Key, UpperKey = @UpperKey where CommonId = @CommonId",
                    parameters, CancellationToken.None
                ).Wait();
                queryable.ExecuteNonQueryAsync(
                    "update Ar_GroupList set KeyHash = @KeyHash, " + _keyColumnName + " = @Key where CommonId = @CommonId",
                    parameters, CancellationToken.None
                ).Wait();
            }
        }

        private static string ToUpperKey(string value)
        {
            // Applies Left(400) and then ToUpperInvariant; for example, "Mail" gives "MAIL".
            return value.Left(400).ToUpperInvariant();
        }

        private string CreateKeyHash(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            // Because the key is upper-cased before hashing, "Mail" and "MAIL" produce the same
            // KeyHash.
            return GetHashAsBase32String(key.ToUpperInvariant());
        }

        private byte[] GetHash(byte[] value)
        {
            return _hashAlgorithm.ComputeHash(value);
        }

        private byte[] GetHash(string value)
        {
            return GetHash(Encoding.UTF8.GetBytes(value));
        }

        private string GetHashAsBase32String(string value)
        {
            return Base32.Encode(GetHash(value));
        }
    }
}
