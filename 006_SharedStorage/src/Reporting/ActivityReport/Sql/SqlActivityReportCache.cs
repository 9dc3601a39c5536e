using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Multitenancy;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// Common groups by key hash, per tenant (no tenant when multitenancy is off).
    /// </summary>
    public class SqlActivityReportCache : ICacheThings
    {
        /// <summary>
        /// Keyed by the tenant's user id (null without a tenant) and the key hash, so equal hashes
        /// of different tenants never share an entry.
        /// </summary>
        private readonly ConcurrentDictionary<Tuple<int?, string>, ActivityReportCommonGroup> _commonGroupByKeyHash =
            new ConcurrentDictionary<Tuple<int?, string>, ActivityReportCommonGroup>();

        private bool _enabled = true;

        public ActivityReportCommonGroup GetCommonGroupByKeyHash(Tenant tenant, string keyHash)
        {
            // A disabled cache always misses, so callers must fall back to the database.
            return _enabled ? _commonGroupByKeyHash.GetValueOrDefault(Tuple.Create(tenant?.UserId, keyHash)) : null;
        }

        public void UpdateCommonGroup(Tenant tenant, ActivityReportCommonGroup group)
        {
            if (_enabled)
                _commonGroupByKeyHash[Tuple.Create(tenant?.UserId, group.CommonKey.KeyHash)] = group;
        }

        public void EnableCache(bool enabled)
        {
            _enabled = enabled;
            // Clearing happens on every call, so EnableCache(true) also serves to drop all
            // entries.
            _commonGroupByKeyHash.Clear();
        }
    }
}
