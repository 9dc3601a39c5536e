/*
 * Maintains, per change log, how many times each entity is referenced by reference fields of
 * entities. UpdateAsync turns a batch of changes into per-entity count deltas and reads the
 * current counts for the affected ids. It then sorts them into deletes, inserts and updates,
 * writes these in one database call and reports the saved index to an observer.
 * IsEntityReferencedAsync reads the same stored counts for a single entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount {
  public class ChangeLogEntityReferenceCountIndex
    : IChangeLogIndexUpdater, IChangeLogIndexName, IChangeLogEntityReferenceCountIndexReader {
    public static readonly string Name = "Erc";
    private static readonly int[] EmptyInt32Array = new int[0];
    private readonly IChangeLogEntityReferenceCountIndexDatabase _database;
    private readonly IObserver<ChangeLogIndexSaved> _changeLogIndexSavedObserver;

    public ChangeLogEntityReferenceCountIndex(IChangeLogEntityReferenceCountIndexDatabase database,
      IObserver<ChangeLogIndexSaved> changeLogIndexSavedObserver) {
      _database = database;
      _changeLogIndexSavedObserver = changeLogIndexSavedObserver;
    }

    public string IndexName => Name;

    public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes,
      CancellationToken cancellationToken) {
      // Net delta per referenced entity id over the whole batch; e.g. an update moving a reference
      // from entity 5 to entity 7 gives 5: -1 and 7: +1.
      Dictionary<int, int> referencedEntityIdCountChanges = new Dictionary<int, int>();
      foreach (Change change in changes) {
        Tuple<int[], int[]> referencedEntities = GetReferencedEntities(schema, change);

        if (change.ChangeType == ChangeType.Create) {
          referencedEntities.Item2.Each(id => {
             referencedEntityIdCountChanges[id] = referencedEntityIdCountChanges.GetValueOrDefault(id) + 1;
           });
        } else if (change.ChangeType == ChangeType.Update) {
          referencedEntities.Item1.Each(id => {
            referencedEntityIdCountChanges[id] = referencedEntityIdCountChanges.GetValueOrDefault(id) - 1;
          });
          referencedEntities.Item2.Each(id => {
            referencedEntityIdCountChanges[id] = referencedEntityIdCountChanges.GetValueOrDefault(id) + 1;
          });
        } else if (change.ChangeType == ChangeType.Delete) {
          referencedEntities.Item2.Each(id => {
            referencedEntityIdCountChanges[id] = referencedEntityIdCountChanges.GetValueOrDefault(id) - 1;
          });
        }
      }

      List<int> deletes = new List<int>();
      List<EntityReferenceCountItem> updates = new List<EntityReferenceCountItem>();
      List<EntityReferenceCountItem> inserts = new List<EntityReferenceCountItem>();
      // Ids whose deltas cancel out are skipped, and the rest are sorted ascending before the
      // lookup.
      int[] referencedEntityIds = referencedEntityIdCountChanges
        .Where(kv => kv.Value != 0)
        .Select(kv => kv.Key)
        .OrderBy(id => id)
        .ToArray();
      // Counts are read back by position, so the result must match the ids in order and length.
      int[] referenceCounts = await _database.GetEntityReferenceCountAsync(index.ChangeLogKey, referencedEntityIds, cancellationToken).ConfigureAwait(false);
      for (int i = 0; i < referencedEntityIds.Length; ++i) {
        int referencedEntityId = referencedEntityIds[i];
        int currentCount = referenceCounts[i];
        int newCount = currentCount + referencedEntityIdCountChanges[referencedEntityId];
        // A new count of zero removes the row, and a row that stood at zero is inserted. For
        // example, current 2 with delta -2 is deleted, while current 0 with delta +1 is inserted
        // with count 1.
        if (newCount == 0) {
          deletes.Add(referencedEntityId);
        } else if (currentCount == 0) {
          inserts.Add(new EntityReferenceCountItem(referencedEntityId, newCount));
        } else {
          updates.Add(new EntityReferenceCountItem(referencedEntityId, newCount));
        }
      }
      ChangeLogIndex result = await _database.UpdateAsync(index, deletes.ToArray(), updates.ToArray(), inserts.ToArray(), cancellationToken).ConfigureAwait(false);
      _changeLogIndexSavedObserver.OnNext(ChangeLogIndexSaved.CreatedOrUpdated(result));
      return result;
    }

    public Task<ChangeLogIndex> UpdateWithNewCommitedFromAsync(ChangeLogIndex currentIndex, ChangeLogIndex updatedIndex,
      CancellationToken cancellationToken) {
      return Task.FromResult<ChangeLogIndex>(null);
    }

    public async Task<bool> IsEntityReferencedAsync(string changeLogKey, int entityId,
      CancellationToken cancellationToken) {
      int[] refCount = await _database.GetEntityReferenceCountAsync(changeLogKey, new[] {entityId}, cancellationToken)
        .ConfigureAwait(false);
      // True only when the stored count for the entity is positive.
      return refCount.First() > 0;
    }

    /// <summary>
    /// Returns the old ids as Item1 and the new ids as Item2. Each is a set union over the entity
    /// type's reference fields that appear in either value map, so an entity referenced by two
    /// fields of one change counts once.
    /// </summary>
    private Tuple<int[], int[]> GetReferencedEntities(ChangeLogSchema changeLogSchema, Change change) {
      IEnumerable<ChangeLogEntityField> fields = changeLogSchema.EntityTypes[change.EntityType].Fields
        .Where(f => f.Value.ReferencedEntityTypeName != null &&
                    (change.NewValues.ContainsKey(f.Key) || change.OldValues.ContainsKey(f.Key)))
        .Select(kv => kv.Value);

      HashSet<int> oldValues = new HashSet<int>();
      HashSet<int> newValues = new HashSet<int>();
      foreach (ChangeLogEntityField field in fields) {
        // An empty array is passed as the default for a field absent from NewValues.
        int[] ids = change.NewValues.GetArrayOrDefault<int>(field.Name, EmptyInt32Array);
        newValues.AddRange(ids);
        // The new ids are passed as the default for a field absent from OldValues, so an update
        // that only sets new values gets the same ids on both sides and a net delta of zero for
        // them.
        int[] oldIds = change.OldValues.GetArrayOrDefault<int>(field.Name, ids) ?? EmptyInt32Array;
        oldValues.AddRange(oldIds);
      }

      return Tuple.Create(oldValues.ToArray(), newValues.ToArray());
    }
  }
}
