/*
 * Stores a Tenant for the user under CallContext's "Tenant" key on construction and frees that
 * slot on Dispose.
 */
using System;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Multitenancy
{
    public class TenantScope : IDisposable
    {
        public TenantScope(int userId)
        {
            CallContext.LogicalSetData("Tenant", new Tenant(userId));
        }

        public void Dispose()
        {
            CallContext.FreeNamedDataSlot("Tenant");
        }
    }
}
