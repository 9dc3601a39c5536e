/*
 * Caches each content id's change array in an LRU cache whose entries are weighted by array
 * length, with 500 passed as its limit.
 */
using Finkit.ManicTime.Shared;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeLogContentCache
    {
        private readonly LruCache<int, Change[]> _changeCache = new LruCache<int, Change[]>(null, null, 500, changes => changes.Length);

        public void Add(int contentId, int lastContentSequence, Change[] changes)
        {
            // Replaces any array already stored for the content id.
            _changeCache[contentId] = changes;
        }

        public void Remove(int contentId)
        {
            _changeCache.Remove(contentId);
        }

        public Change[]? GetChanges(int contentId)
        {
            return _changeCache.GetValueOrDefault(contentId);
        }
    }
}
