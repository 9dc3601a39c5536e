/*
 * Exposes one flag saying whether multitenancy is enabled.
 */
namespace Shared.Storage.Multitenancy
{
    public interface IMultitenancySettings
    {
        bool Enabled { get; }
    }
}
