/*
 * Stores application settings in a document database as one "Settings" document per root key and
 * hands them back as a DynamicSettings object. A dictionary cache of those documents is refreshed
 * before every read or write by comparing stored timestamps with cached ones, so only documents
 * whose timestamp differs from the cached copy are loaded again. UpdateAsync serializes each root
 * key and diffs the result against the refreshed cache. It then writes the deletes, creates and
 * updates in one transaction and patches the cache with the returned documents. Both public
 * methods run under one AsyncLock. Documents with an OwnerId stay in the cache but are left out of
 * returned settings and out of deletions.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.DocumentDb;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.AppSettings
{
    public class SettingsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        /// <summary>
        /// Serializes GetAsync and UpdateAsync so that one call's refresh, diff and cache writes
        /// never interleave with another's; the cache dictionary has no locking of its own.
        /// </summary>
        private readonly AsyncLock _asyncLock = new AsyncLock();
        /// <summary>
        /// Cached documents by id; for settings written here the id is the root settings key, so
        /// this dictionary is both the cache and the baseline for the diff.
        /// </summary>
        private readonly Dictionary<string, SettingsDocument> _documentCache = new Dictionary<string, SettingsDocument>();

        public SettingsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase = documentDatabase;

            // Settings documents use the root key as Id with no sequence, and each write gets a
            // new timestamp computed from the previous one by parsing it as a RandomSequence and
            // taking Next.
            _documentDatabase
                .Configure(
                    DocumentConfiguration
                        .Create<SettingsDocument>()
                        .SetDocumentType("Settings")
                        .SetId(d => d.Id, false)
                        .DisableSequence()
                        .SetOwner(d => d.OwnerId, false)
                        .SetUpdatedUtcTime(d => d.UpdatedUtcTime, false)
                        .SetComputedTimestamp(d => d.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                        .SetContent(d => d.Content)
                        .SetUpdateDocumentMetadata(
                            (d, dm) =>
                            {
                                // Copies the stored id, update time and new timestamp onto the
                                // document after a write; the cache keeps these, so the next
                                // refresh sees matching timestamps and does not refetch them.
                                d.Id = dm.Id;
                                d.UpdatedUtcTime = dm.UpdatedUtcTime;
                                d.Timestamp = dm.Timestamp;
                                return d;
                            }
                        )
                );
        }

        /// <summary>
        /// Refreshes the cache under the lock, then returns only unowned documents as settings.
        /// </summary>
        public async Task<DynamicSettings> GetAsync(CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                await RefreshDocumentCacheAsync(cancellationToken).ConfigureAwait(false);
                return CreateDocumentSettingsFromCache();
            }
        }

        public async Task<DynamicSettings> UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Each root key's value is serialized on its own so it can be compared as a string
                // with a document's stored Content.
                var settingsContentByKey =
                    settings.GetAllRootKeys().ToDictionary(k => k, k => DynamicSettingsSerializer.Serialize(settings.Get(k)));

                // Refreshing first makes the diff compare against what is stored now; the delete
                // set is cached documents with a null OwnerId whose key no longer appears in the
                // settings.
                await RefreshDocumentCacheAsync(cancellationToken).ConfigureAwait(false);

                // Find settings diff

                var settingsKeysToDelete =
                    _documentCache.Where(kv => kv.Value.OwnerId == null && !settingsContentByKey.ContainsKey(kv.Key)).Select(kv => kv.Key).ToArray();

                // A key is updated when its serialized text differs from the stored Content, and
                // created when it is not cached at all. Example: cache {a:"1", b:"2"} with
                // settings {a:"1", b:"3", c:"4"} gives update [b], create [c], delete [].
                var settingsKeysToUpdate =
                    _documentCache.Where(
                            kv => settingsContentByKey.ContainsKey(kv.Key) && settingsContentByKey[kv.Key] != kv.Value.Content)
                        .Select(kv => kv.Key).ToArray();

                var settingsKeysToCreate = settingsContentByKey.Keys.Where(k => !_documentCache.ContainsKey(k)).ToArray();

                if (!settingsKeysToDelete.Any() && !settingsKeysToUpdate.Any() && !settingsKeysToCreate.Any())
                {
                    // With nothing to change, the caller's own object is returned rather than one
                    // rebuilt from the cache.
                    return settings;
                }

                // Save settings diff

                var createdOrUpdatedDocuments = new List<SettingsDocument>();

                // All deletes, creates and updates share one transaction, and the cache changes
                // only after CommitAsync returns, so an exception leaves the cache as it was after
                // the refresh.
                using (var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Delete documents

                    if (settingsKeysToDelete.Any())
                    {
                        var deletedCount = await transaction.DeleteAsync<SettingsDocument>(
                                DocumentQuery.All.WithIds(settingsKeysToDelete), cancellationToken)
                            .ConfigureAwait(false);

                        // A count different from the number of keys means the store no longer
                        // matched the refreshed cache; throwing skips the commit.
                        if (deletedCount != settingsKeysToDelete.Length)
                        {
                            throw new DBConcurrencyException($"Invalid settings deleted count. Should be {settingsKeysToDelete.Length} but was {deletedCount}.");
                        }
                    }

                    // Create/update documents

                    Func<string, SettingsDocument> initDocument =
                        key =>
                            new SettingsDocument
                            {
                                Id = key,
                                Content = settingsContentByKey[key],
                                Timestamp = _documentCache.GetValueOrDefault(key)?.Timestamp
                            };

                    // Each document carries the key as Id, the new content, and the cached
                    // Timestamp, which is null for keys being created.
                    foreach (var settingsKey in settingsKeysToCreate)
                    {
                        createdOrUpdatedDocuments.Add(
                            await transaction.CreateAsync(initDocument(settingsKey), cancellationToken).ConfigureAwait(false));
                    }

                    // Update existing

                    foreach (var settingsKey in settingsKeysToUpdate)
                    {
                        createdOrUpdatedDocuments.Add(
                            await transaction.UpdateAsync(initDocument(settingsKey), cancellationToken)
                                .ConfigureAwait(false));
                    }

                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // Applies the committed diff to the cache using the documents the transaction
                // returned.
                settingsKeysToDelete.Each(k => _documentCache.Remove(k));
                createdOrUpdatedDocuments.Each(d => _documentCache[d.Id] = d);

                // Builds the result from the cache, so it reflects stored, round-tripped content
                // and excludes owned documents.
                return CreateDocumentSettingsFromCache();
            }
        }

        /// <summary>
        /// Caller must hold _asyncLock. Reads only ids and timestamps, drops cached ids missing
        /// from the store, and loads full documents for ids whose timestamp differs from the cached
        /// one, including ids not cached yet.
        /// </summary>
        private async Task RefreshDocumentCacheAsync(CancellationToken cancellationToken)
        {
            // ToDictionary throws if the store returns the same id twice.
            var documentTimestampById =
                (await _documentDatabase.GetTimestampsAsync<SettingsDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                .ToDictionary(t => t.Id, t => t.Timestamp);

            // Remove deleted entries from cache

            _documentCache.Keys.ToArray().Where(cachedId => !documentTimestampById.ContainsKey(cachedId)).Each(cachedId => _documentCache.Remove(cachedId));

            // Update outdated entries

            var outdatedIds =
                documentTimestampById.Where(kv => kv.Value != _documentCache.GetValueOrDefault(kv.Key)?.Timestamp).Select(kv => kv.Key).ToArray();

            // Outdated documents are fetched 100 ids per query.
            foreach (var documentIdBatch in outdatedIds.Batch(100))
            {
                // The batch's ids are removed before the fetched documents are added back, so an
                // id deleted since the timestamp read does not stay in the cache.
                var documents = await _documentDatabase.GetAsync<SettingsDocument>(
                        DocumentQuery.All.WithIds(documentIdBatch), cancellationToken)
                    .ConfigureAwait(false);

                // Remove from cache in case they were deleted

                documentIdBatch.Each(id => _documentCache.Remove(id));

                // Update entries

                documents.Each(d => _documentCache[d.Id] = d);
            }
        }

        /// <summary>
        /// Deserializes each unowned document's Content and keys it by id, then serializes the
        /// whole map once more, because DynamicSettings is built from a single serialized string.
        /// </summary>
        private DynamicSettings CreateDocumentSettingsFromCache()
        {
            return new DynamicSettings(
                DynamicSettingsSerializer.Serialize(
                    _documentCache
                        .Where(kv => kv.Value.OwnerId == null)
                        .ToDictionary(kv => kv.Key, kv => DynamicSettingsSerializer.Deserialize<object>(kv.Value.Content))));
        }
    }
}
