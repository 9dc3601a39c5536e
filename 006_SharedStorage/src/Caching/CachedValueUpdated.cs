/*
 * Carries one cache change: the key and its new value, with Value null when the entry was removed.
 */
namespace Shared.Storage.Caching
{
    public class CachedValueUpdated<TKey, TItem> where TItem : class
    {
        public TKey Key { get; }

        public TItem Value { get; }

        public CachedValueUpdated(TKey key, TItem value)
        {
            Key = key;
            Value = value;
        }
    }
}
