/*
 * Returns the tenant stored under the "Tenant" key of CallContext when multitenancy is enabled,
 * and null when it is disabled. It throws when multitenancy is enabled but no TenantScope has set
 * a tenant.
 */
using System;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Multitenancy
{
    public class TenantAccessor
    {
        private readonly IMultitenancySettings _multitenancySettings;

        public Tenant Tenant
        {
            get
            {
                if (!_multitenancySettings.Enabled)
                {
                    return null;
                }

                return (Tenant)CallContext.LogicalGetData("Tenant") ?? throw new InvalidOperationException("Tenant not set.");
            }
        }

        public TenantAccessor(IMultitenancySettings multitenancySettings)
        {
            _multitenancySettings = multitenancySettings;
        }
    }
}
