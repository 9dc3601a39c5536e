/*
 * Caches individual changes by sequence number in an LRU cache constructed with 500, tagging each
 * with the content id it came from.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeLogChangeCache
    {
        private readonly LruCache<int, ChangeLogChangeCacheEntry> _changeCache = new LruCache<int, ChangeLogChangeCacheEntry>(500);

        public void Add(int contentId, Change[] changes)
        {
            // A sequence already present is overwritten by the newer change and its content id.
            changes.Each(c => _changeCache[c.ChangeId.Sequence] = new ChangeLogChangeCacheEntry(contentId, c));
        }

        public void Remove(int contentId)
        {
            _changeCache.Remove((key, value) => value.ContentId == contentId);
        }

        public Change? GetChange(int sequence, int contentId)
        {
            var entry = _changeCache.GetValueOrDefault(sequence);
            // A hit stored under another content id counts as a miss: sequence 7 stored for
            // content 3 returns null when asked for content 4.
            return entry?.ContentId == contentId
                ? entry.Change
                : null;
        }

        private class ChangeLogChangeCacheEntry
        {
            public int ContentId { get; }
            public Change Change { get; }

            public ChangeLogChangeCacheEntry(int contentId, Change change)
            {
                ContentId = contentId;
                Change = change;
            }
        }
    }
}
