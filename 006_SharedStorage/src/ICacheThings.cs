/*
 * Lets callers switch an implementation's caching on or off.
 */
namespace Shared.Storage
{
    public interface ICacheThings
    {
        void EnableCache(bool enabled);
    }
}
