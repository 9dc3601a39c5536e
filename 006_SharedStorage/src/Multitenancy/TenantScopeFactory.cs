/*
 * Opens a TenantScope for a user id only when multitenancy is enabled. Otherwise it returns null,
 * which a using statement accepts, so callers need no check.
 */
using System;

namespace Shared.Storage.Multitenancy
{
    public class TenantScopeFactory
    {
        private readonly IMultitenancySettings _multitenancySettings;

        public TenantScopeFactory(IMultitenancySettings multitenancySettings)
        {
            _multitenancySettings = multitenancySettings;
        }

        public IDisposable Create(int userId)
        {
            if (!_multitenancySettings.Enabled)
            {
                return null;
            }

            return new TenantScope(userId);
        }
    }
}
