/*
 * Identifies a tenant by user id with value equality: tenants with the same UserId are equal and
 * hash alike, the hash being the id.
 */
namespace Shared.Storage.Multitenancy
{
    public class Tenant
    {
        public int UserId { get; }

        public Tenant(int userId)
        {
            UserId = userId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Tenant);
        }

        protected bool Equals(Tenant other)
        {
            return other != null && UserId == other.UserId;
        }

        public override int GetHashCode()
        {
            return UserId;
        }
    }
}
