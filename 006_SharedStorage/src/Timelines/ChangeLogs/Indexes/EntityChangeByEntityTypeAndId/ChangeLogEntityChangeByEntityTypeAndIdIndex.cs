/*
 * Indexes each entity's latest change by entity type and id. Entities not yet in the index also
 * get a base state, which is built from their first change in the batch. Entities that are already
 * indexed are sent as outdated items with no base state. The database applies both lists, and
 * observers are then told of the saved index.
 */
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    public class ChangeLogEntityChangeByEntityTypeAndIdIndex : IChangeLogIndexUpdater, IChangeLogIndexName, IChangeLogEntityChangeByEntityTypeAndIdIndexReader
    {
        public static readonly string Name = "EcEt";
        private readonly IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase _database;
        private readonly IObserver<ChangeLogIndexSaved> _changeLogIndexSavedObserver;
        public string IndexName => Name;

        public ChangeLogEntityChangeByEntityTypeAndIdIndex(
            IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase database,
            IObserver<ChangeLogIndexSaved> changeLogIndexSavedObserver)
        {
            _database = database;
            _changeLogIndexSavedObserver = changeLogIndexSavedObserver;
        }

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken)
        {
            // Keeps one change per entity: the one with the highest sequence.
            var lastEntityChanges = changes
                               .GroupBy(c => c.EntityId)
                               .Select(g => g.OrderByDescending(c => c.ChangeId.Sequence).First()).ToArray();

            HashSet<int> existingEntityIds;
            // An index without a timestamp is not queried, so every entity in the batch counts as
            // new.
            if (index.Timestamp == null)
            {
                existingEntityIds = new HashSet<int>();
            }
            else
            {
                existingEntityIds =
                    (await _database
                        .GetExistingEntityIdsAsync(index.ChangeLogKey, lastEntityChanges.Select(c => c.EntityId), cancellationToken).ConfigureAwait(false))
                        .ToHashSet();
            }

            // Entities the index already holds keep their stored base state, so only their latest
            // change is sent, with a null base state.
            var outdatedItems = lastEntityChanges
                .Where(c => existingEntityIds.Contains(c.EntityId))
                .Select(c => new ChangeLogEntityChangeWithBaseState(c.EntityId, c.EntityType, c.ChangeId.Sequence, c.ChangeType, null)).ToArray();

            var newItems = lastEntityChanges
                .Where(c => !existingEntityIds.Contains(c.EntityId))
                .Select(
                    c =>
                    {
                        // First takes the earliest change for the entity in array order, not in
                        // sequence order, so the batch must be in chronological order for the base
                        // state to be right.
                        var originalChange = changes.First(c1 => c1.EntityId == c.EntityId);
                        EntityValues baseState;
                        // A Create has no earlier state, so its base state is null.
                        if (originalChange.ChangeType == ChangeType.Create)
                        {
                            baseState = null;
                        }
                        else if (originalChange.ChangeType == ChangeType.Delete)
                        {
                            // A Delete's new values serve as the entity's state before the batch.
                            baseState = originalChange.NewValues;
                        }
                        else
                        {
                            // For an update, the old values overwrite the matching fields of the
                            // new values, which restores the fields this change altered.
                            baseState = originalChange.NewValues.AddOrReplaceWith(originalChange.OldValues);
                        }

                        return new ChangeLogEntityChangeWithBaseState(
                            c.EntityId, c.EntityType, c.ChangeId.Sequence, c.ChangeType, baseState);
                    }).ToArray();

            var updatedIndex = await _database.UpdateAsync(index, outdatedItems, newItems, cancellationToken).ConfigureAwait(false);
            _changeLogIndexSavedObserver.OnNext(ChangeLogIndexSaved.CreatedOrUpdated(updatedIndex));
            return updatedIndex;
        }

        public Task<ChangeLogIndex> UpdateWithNewCommitedFromAsync(
            ChangeLogIndex currentIndex,
            ChangeLogIndex updatedIndex,
            CancellationToken cancellationToken)
        {
            // Returns a completed task whose result is null, without any database call.
            return Task.FromResult<ChangeLogIndex>(null);
        }

        public Task<ChangeLogEntityChangeWithBaseState[]> GetAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount, CancellationToken cancellationToken)
        {
            return _database.GetAsync(changeLogKey, entityType, fromEntityId, maxCount, cancellationToken);
        }
    }

    public class ChangeLogEntityChangeWithBaseState
    {
        public int EntityId { get; }
        public string EntityType { get; }
        public int CurrentChangeSequence { get; }
        public ChangeType CurrentChangeType { get; }
        public EntityValues BaseState { get; }

        public ChangeLogEntityChangeWithBaseState(int entityId, string entityType, int currentChangeSequence, ChangeType currentChangeType, EntityValues baseState)
        {
            // Entity type is required, while the base state may be null.
            if (entityType == null)
            {
                throw new ArgumentNullException(nameof(entityType));
            }

            EntityId = entityId;
            EntityType = entityType;
            CurrentChangeSequence = currentChangeSequence;
            CurrentChangeType = currentChangeType;
            BaseState = baseState;
        }

        public override string ToString()
        {
            // Serializes every public property, including BaseState, to JSON.
            return JsonConvert.SerializeObject(this);
        }
    }
}
