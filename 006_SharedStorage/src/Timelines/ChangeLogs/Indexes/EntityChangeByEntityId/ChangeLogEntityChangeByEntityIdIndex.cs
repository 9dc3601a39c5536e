/*
 * Indexes, for each entity, the sequence and type of its latest change. Changes are reduced to one
 * item per entity and then stored through the index database, which returns the updated index.
 * Observers are told after each save, and lookups by entity ids go straight to the database.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    public class ChangeLogEntityChangeByEntityIdIndex : IChangeLogIndexUpdater, IChangeLogIndexName, IChangeLogEntityChangeByEntityIdIndexReader
    {
        public static readonly string Name = "EcId";
        private readonly IChangeLogEntityChangeByEntityIdIndexDatabase _database;
        private readonly IObserver<ChangeLogIndexSaved> _changeLogIndexSavedObserver;
        public string IndexName => Name;

        public ChangeLogEntityChangeByEntityIdIndex(
            IChangeLogEntityChangeByEntityIdIndexDatabase database,
            IObserver<ChangeLogIndexSaved> changeLogIndexSavedObserver)
        {
            _database = database;
            _changeLogIndexSavedObserver = changeLogIndexSavedObserver;
        }

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken)
        {
            // Keeps the highest-sequence change for each entity. For example, entity 5 with Create
            // at sequence 10 and Update at 12 yields (5, 12, Update).
            var items = changes
                .GroupBy(c => c.EntityId)
                .Select(g => g.OrderByDescending(c => c.ChangeId.Sequence).First())
                .Select(c => new ChangeLogEntityChange(c.EntityId, c.ChangeId.Sequence, c.ChangeType))
                .ToArray();
            var updatedIndex = await _database.UpdateAsync(index, items, cancellationToken).ConfigureAwait(false);
            // Observers are told only after the database write has completed, and they receive the
            // index that the database returned.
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

        public async Task<ChangeLogEntityChange[]> GetAsync(string changeLogKey, System.Collections.Generic.IEnumerable<int> entityIds, CancellationToken cancellationToken)
        {
            return await _database.GetAsync(changeLogKey, entityIds, cancellationToken);
        }
    }

    public class ChangeLogEntityChange
    {
        public int EntityId { get; }
        public int CurrentChangeSequence { get; }
        public ChangeType CurrentChangeType { get; }

        public ChangeLogEntityChange(int entityId, int currentChangeSequence, ChangeType currentChangeType)
        {
            EntityId = entityId;
            CurrentChangeSequence = currentChangeSequence;
            CurrentChangeType = currentChangeType;
        }

        public override string ToString()
        {
            return $"EntityId: {EntityId}; CurrentChangeSequence: {CurrentChangeSequence}; CurrentChangeType: {CurrentChangeType}";
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ChangeLogEntityChange);
        }

        public override int GetHashCode()
        {
            // Combines the three compared fields. For id 1, sequence 2 and a type byte t, the
            // result is ((397 ^ 2) * 397) ^ t, which is 158403 ^ t.
            return ((EntityId*397 ^ CurrentChangeSequence)*397) ^ (byte) CurrentChangeType;
        }

        /// <summary>
        /// Value equality over all three fields; a null argument or another type gives false.
        /// </summary>
        protected bool Equals(ChangeLogEntityChange other)
        {
            return other != null
                   && EntityId == other.EntityId
                   && CurrentChangeSequence == other.CurrentChangeSequence
                   && CurrentChangeType == other.CurrentChangeType;
        }
    }
}
