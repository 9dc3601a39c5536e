/*
 * Indexes entities by a hash of their key field, for entity types whose schema names a key field.
 * One pass over a batch tracks which keys each entity currently holds and which keys were touched.
 * Touched keys are sent to the database as removals and current keys as new items. A second
 * operation deletes items older than an index's first indexed change. Lookups hash the key in the
 * same way as writes, so the hashes match.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    public class ChangeLogEntityKeyIndex : IChangeLogIndexUpdater, IChangeLogIndexName, IChangeLogEntityKeyIndexReader
    {
        private readonly IChangeLogEntityKeyIndexDatabase _database;
        private readonly IObserver<ChangeLogIndexSaved> _changeLogIndexSavedObserver;

        public static readonly string Name = "Ek";
        public string IndexName => Name;

        public ChangeLogEntityKeyIndex(
            IChangeLogEntityKeyIndexDatabase database,
            IObserver<ChangeLogIndexSaved> changeLogIndexSavedObserver)
        {
            _database = database;
            _changeLogIndexSavedObserver = changeLogIndexSavedObserver;
        }

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken)
        {
            var actualEntities = new Dictionary<Tuple<string, string>, Change>();
            var entitiesWithKeyChanges = new HashSet<Tuple<string, string>>();

            foreach (var change in changes)
            {
                var entityType = change.EntityType;
                var keyField = schema.EntityTypes[entityType].KeyFieldName;
                // Entity types without a key field are skipped.
                if (keyField != null)
                {
                    // The key always comes from NewValues, for deletes too, so each change must
                    // carry the key field in its new values.
                    var key = Tuple.Create(change.EntityType, CreateKeyHash(change.NewValues[keyField]));

                    if (change.ChangeType == ChangeType.Create)
                    {
                        entitiesWithKeyChanges.Add(key);
                        // Dictionary.Add throws if the same type and key hash was already created
                        // in the batch and is still present.
                        actualEntities.Add(key, change);
                    }
                    else if (change.ChangeType == ChangeType.Update)
                    {
                        // A key absent from OldValues means the key did not change, so the new
                        // hash is used as the old one.
                        var oldKeyHash = change.OldValues.ContainsKey(keyField)
                                            ? CreateKeyHash(change.OldValues[keyField])
                                            : key.Item2;

                        var oldKey = Tuple.Create(change.EntityType, oldKeyHash);

                        entitiesWithKeyChanges.Add(oldKey);
                        // Example: a Create with key x and then an Update from x to y leave x in
                        // the touched set and y mapped to the update.
                        actualEntities.Remove(oldKey);
                        actualEntities[key] = change;
                    }
                    else if (change.ChangeType == ChangeType.Delete)
                    {
                        // Drops the key from the current entities and records it as touched.
                        actualEntities.Remove(key);
                        entitiesWithKeyChanges.Add(key);
                    }
                }
            }

            // A new index has no rows to remove. Otherwise each touched key becomes a removal item
            // with sequence and entity id 0.
            var deletedOrOutdatedItems =
                index.Timestamp == null
                    ? new EntityKeyItem[0]
                    : entitiesWithKeyChanges.Select(t => new EntityKeyItem(t.Item1, t.Item2, 0, 0)).ToArray();

            // An Update that keeps its key appears both as a removal and as a new item; only the
            // latest change per key is sent.
            var newItems = actualEntities
                            .Select(kv => new EntityKeyItem(kv.Key.Item1, kv.Key.Item2, kv.Value.ChangeId.Sequence, kv.Value.EntityId))
                            .ToArray();

            var updatedIndex = await _database.UpdateAsync(index, deletedOrOutdatedItems, newItems, cancellationToken).ConfigureAwait(false);
            _changeLogIndexSavedObserver.OnNext(ChangeLogIndexSaved.CreatedOrUpdated(updatedIndex));
            return updatedIndex;
        }

        public async Task<ChangeLogIndex> UpdateWithNewCommitedFromAsync(
            ChangeLogIndex currentIndex,
            ChangeLogIndex updatedIndex,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("ChangeLogEntityKeyIndex.UpdateWithNewCommitedFrom"))
            {
                if (currentIndex == null)
                {
                    throw new ArgumentNullException(nameof(currentIndex));
                }

                if (updatedIndex == null)
                {
                    throw new ArgumentNullException(nameof(updatedIndex));
                }

                // Nothing is removed unless the updated index starts at a later sequence than the
                // current one; null then signals no change.
                if (updatedIndex.FirstIndexedChangeId.Sequence <= currentIndex.FirstIndexedChangeId.Sequence)
                {
                    return null;
                }

                // Example: current first sequence 100, updated first sequence 150, so items up to
                // sequence 149 are deleted.
                var index = await _database.DeleteItemsAsync(
                    updatedIndex,
                    updatedIndex.FirstIndexedChangeId.Sequence - 1,
                    cancellationToken).ConfigureAwait(false);

                _changeLogIndexSavedObserver.OnNext(ChangeLogIndexSaved.CreatedOrUpdated(index));

                return index;
            }
        }

        public Task<EntityKeyViewItem> GetAsync(
            string changeLogKey,
            string entityType,
            object key,
            CancellationToken cancellationToken)
        {
            // Hashed in the same way as in UpdateAsync, so the lookup matches stored rows.
            return _database.GetAsync(changeLogKey, entityType, CreateKeyHash(key), cancellationToken);
        }

        /// <summary>
        /// The value is first turned into a key string, then hashed to a base-32 string.
        /// </summary>
        private static string CreateKeyHash(object value)
        {
            return HashHelper.GetHashAsBase32String(ChangeLogEntityKeyStringFactory.CreateKeyString(value));
        }
    }

    /// <summary>
    /// A row to write or remove; removal rows carry 0 for sequence and entity id.
    /// </summary>
    public class EntityKeyItem
    {
        public string EntityType { get; private set; }
        public string EntityKeyHash { get; private set; }
        public int CurrentChangeSequence { get; private set; }
        public int EntityId { get; private set; }

        public EntityKeyItem(string entityType, string entityKeyHash, int currentChangeSequence, int entityId)
        {
            EntityType = entityType;
            EntityKeyHash = entityKeyHash;
            CurrentChangeSequence = currentChangeSequence;
            EntityId = entityId;
        }
    }

    public class EntityKeyViewItem
    {
        public int CurrentChangeSequence { get; private set; }
        public int EntityId { get; private set; }

        public EntityKeyViewItem(int currentChangeSequence, int entityId)
        {
            CurrentChangeSequence = currentChangeSequence;
            EntityId = entityId;
        }
    }
}
