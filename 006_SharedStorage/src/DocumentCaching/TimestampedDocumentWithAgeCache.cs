/*
 * Keeps one in-memory copy of each document per id, with the document's timestamp and a stopwatch
 * started when that copy was cached. Update inserts or replaces a copy under a lock on the
 * dictionary. A copy with a different timestamp replaces the cached one when the cached entry is
 * older than the given age, or, if no age is given, when the incoming sequence is higher. Delete
 * removes a copy only once it is older than the given age, and reads go to the concurrent
 * dictionary without taking the lock. EnableCache turns the cache on or off and empties it; while
 * the cache is off, methods return the input, null or an empty sequence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.DocumentCaching
{
    public class TimestampedDocumentWithAgeCache<TDocument> : ICacheThings where TDocument : class
    {
        private readonly Func<TDocument, string> _getId;
        private readonly Func<TDocument, RandomSequence> _getTimestamp;
        /// <summary>
        /// Entries are never changed in place: replacing a document creates a new entry, which
        /// restarts its Age.
        /// </summary>
        private readonly ConcurrentDictionary<string, TimestampedDocumentWithAgeCacheEntry<TDocument>> _cache = new ConcurrentDictionary<string, TimestampedDocumentWithAgeCacheEntry<TDocument>>();
        /// <summary>
        /// EnableCache writes this flag, and every method reads it without the lock.
        /// </summary>
        private bool _enabled = true;

        public TimestampedDocumentWithAgeCache(Func<TDocument, string> getId, Func<TDocument, RandomSequence> getTimestamp)
        {
            _getId = getId;
            _getTimestamp = getTimestamp;
        }

        public TDocument Update(TDocument document, TimeSpan? documentAge)
        {
            if (!_enabled)
            {
                return document;
            }

            // Update and Delete both take this lock, so a replace decision and a removal never
            // interleave for the same id.
            lock (_cache)
            {
                // This returns whatever ends up cached, which may be the older cached document
                // rather than the argument. For example, if the cached sequence is 5, the incoming
                // sequence is 3 and no age is given, the cached document stays and is returned.
                return _cache.AddOrUpdate(
                    _getId(document),
                    (_) => CreateCacheEntry(document),
                    (_, cachedEntry) => ShouldUpdateCachedDocument(cachedEntry, _getTimestamp(document), documentAge)
                        ? CreateCacheEntry(document)
                        : cachedEntry)
                    .Document;
            }
        }

        public TDocument Delete(string documentId, TimeSpan? deleteAge)
        {
            if (!_enabled)
                return null;

            lock (_cache)
            {
                var cachedEntry = _cache.GetValueOrDefault(documentId);
                if (cachedEntry == null)
                {
                    return null;
                }

                // With a null deleteAge nothing is removed, but the cached document is still
                // returned. For example, an entry 10s old with deleteAge 5s is removed and its
                // document returned.
                if (deleteAge != null && cachedEntry.Age > deleteAge)
                {
                    _cache.TryRemove(documentId, out cachedEntry);
                }

                // TryRemove writes the removed entry into cachedEntry, so a removed document is
                // still returned; if nothing was found to remove, the out value is null and so is
                // the result.
                return cachedEntry?.Document;
            }
        }

        public IEnumerable<TDocument> GetAll()
        {
            if (!_enabled)
            {
                return Enumerable.Empty<TDocument>();
            }

            return _cache.Values.Select(ce => ce.Document);
        }

        public TDocument Get(string documentId)
        {
            if (!_enabled)
            {
                return null;
            }

            var cachedValue = _cache.GetValueOrDefault(documentId);
            if (cachedValue == null)
            {
                return null;
            }

            return cachedValue.Document;
        }

        public IEnumerable<TimestampedDocumentWithAgeCacheEntry<TDocument>> GetAllEntries()
        {
            if (!_enabled)
            {
                return Enumerable.Empty<TimestampedDocumentWithAgeCacheEntry<TDocument>>();
            }

            return _cache.Values;
        }

        public TimestampedDocumentWithAgeCacheEntry<TDocument> GetEntry(string documentId)
        {
            if (!_enabled)
            {
                return null;
            }

            return _cache.GetValueOrDefault(documentId);
        }

        private bool ShouldUpdateCachedDocument(
            TimestampedDocumentWithAgeCacheEntry<TDocument> cacheEntry,
            RandomSequence documentTimestamp,
            TimeSpan? documentAge)
        {
            // An equal timestamp means the same version, so the existing entry is kept and its age
            // keeps growing.
            if (cacheEntry.DocumentTimestamp.Equals(documentTimestamp))
            {
                return false;
            }

            // When an age is given, only entry age decides, not sequence order. For example, an
            // entry 30s old with an age of 10s is replaced even by a lower sequence.
            if (documentAge.HasValue)
            {
                return cacheEntry.Age > documentAge;
            }

            // Without an age, only a strictly higher sequence replaces the entry.
            return cacheEntry.DocumentTimestamp.Sequence < documentTimestamp.Sequence;
        }

        private TimestampedDocumentWithAgeCacheEntry<TDocument> CreateCacheEntry(TDocument document)
        {
            return new TimestampedDocumentWithAgeCacheEntry<TDocument>(document, _getTimestamp(document));
        }

        public void EnableCache(bool enabled)
        {
            _enabled = enabled;
            // The cache is cleared in both directions, so re-enabling it starts empty.
            _cache.Clear();
        }
    }

    public class TimestampedDocumentWithAgeCacheEntry<TDocument>
    {
        private readonly Stopwatch _stopwatch;

        public TDocument Document { get; }

        public RandomSequence DocumentTimestamp { get; }

        public TimeSpan Age => _stopwatch.Elapsed;

        public TimestampedDocumentWithAgeCacheEntry(TDocument document, RandomSequence documentTimestamp)
        {
            Document = document;
            DocumentTimestamp = documentTimestamp;
            // The stopwatch starts at construction, so Age is the time since this entry was
            // cached.
            _stopwatch = Stopwatch.StartNew();
        }
    }
}
