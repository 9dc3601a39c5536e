/*
 * Holds per-change-log caches in three concurrent dictionaries keyed by change log key: the latest
 * SqlChangeLog, a content cache and a change cache. Entries are created lazily and removed
 * together, which lets the garbage collector service drop keys that no longer exist in the
 * database.
 */
using System.Collections.Concurrent;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeLogCache
    {
        private readonly ConcurrentDictionary<string, SqlChangeLog> _cache = new ConcurrentDictionary<string, SqlChangeLog>();
        private readonly ConcurrentDictionary<string, ChangeLogContentCache> _contentCaches = new ConcurrentDictionary<string, ChangeLogContentCache>();
        private readonly ConcurrentDictionary<string, ChangeLogChangeCache> _changeCaches = new ConcurrentDictionary<string, ChangeLogChangeCache>();

        public string[] GetChangeLogKeys()
        {
            // Union removes duplicates, so a key present in several dictionaries is listed once.
            return _cache.Keys
                .Union(_contentCaches.Keys)
                .Union(_changeCaches.Keys)
                .ToArray();
        }

        public SqlChangeLog? GetChangeLog(string changeLogKey)
        {
            return _cache.GetValueOrDefault(changeLogKey);
        }

        public void UpdateChangeLog(SqlChangeLog changeLog)
        {
            // Keyed by the change log's own key, replacing any earlier entry.
            _cache[changeLog.ChangeLog.ChangeLogKey] = changeLog;
        }

        public void RemoveChangeLog(string changeLogKey)
        {
            // All three caches are cleared for the key; a key absent from any of them is ignored.
            _cache.TryRemove(changeLogKey, out _);
            _contentCaches.TryRemove(changeLogKey, out _);
            _changeCaches.TryRemove(changeLogKey, out _);
        }

        public ChangeLogContentCache GetOrCreateChangeLogContentCache(string changeLogKey)
        {
#pragma warning disable IDE0200
            return _contentCaches.GetOrAdd(changeLogKey, ck => new ChangeLogContentCache());
#pragma warning restore IDE0200
        }

        public ChangeLogChangeCache GetOrCreateChangeLogChangeCache(string changeLogKey)
        {
#pragma warning disable IDE0200
            return _changeCaches.GetOrAdd(changeLogKey, ck => new ChangeLogChangeCache());
#pragma warning restore IDE0200
        }
    }
}
