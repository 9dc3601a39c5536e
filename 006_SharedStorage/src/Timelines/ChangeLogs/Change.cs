/*
 * Records one create, update or delete of an entity, identified by entity type and id, together
 * with old and new field values. The factory methods derive follow-up changes from an existing
 * one. Each update stores the GetDiffFrom result as OldValues and the full resulting state as
 * NewValues. Undo changes keep the original CreatedUtcTime and set IsUndo. SquashWith merges two
 * changes to the same entity into one, rebuilding the state before an update from its stored old
 * values.
 */
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
	public class Change
	{
		public RandomSequence ChangeId { get; }
		public ChangeType ChangeType { get; private set; }
		public string EntityType { get; private set; }
		public int EntityId { get; private set; }
		public EntityValues OldValues { get; private set; }
		public EntityValues NewValues { get; private set; }
		public bool IsUndo { get; }
		public DateTime CreatedUtcTime { get; private set; }

		public Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId, EntityValues oldValues, EntityValues newValues, bool isUndo, DateTime createdUtcTime)
		{
			if (entityType == null)
			{
				throw new ArgumentNullException(nameof(entityType));
			}

			if (changeId == null)
			{
				throw new ArgumentNullException(nameof(changeId));
			}

			if (oldValues == null)
			{
				throw new ArgumentNullException(nameof(oldValues));
			}

			if (newValues == null)
			{
				throw new ArgumentNullException(nameof(newValues));
			}

			ChangeId = changeId;
			ChangeType = changeType;
			EntityType = entityType;
			EntityId = entityId;
			OldValues = oldValues;
			NewValues = newValues;
			IsUndo = isUndo;
			CreatedUtcTime = createdUtcTime;
		}

		public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues newValues)
		{
			var updatedUtcTime = DateTime.UtcNow;

			// A create has no old values, so OldValues is EntityValues.Empty.
			return new Change(changeId, ChangeType.Create, entityType, entityId, EntityValues.Empty, newValues, false, updatedUtcTime);
		}

		public Change CreateUpdate(RandomSequence newChangeId, EntityValues newValues)
		{
			return CreateUpdate(() => newChangeId, newValues);
		}

		/// <summary>
		/// The id factory runs only after the diff is found non-empty, so an update that changes
		/// nothing returns null without consuming an id.
		/// </summary>
		public Change CreateUpdate(Func<RandomSequence> newChangeId, EntityValues newValues)
		{
			var diff = NewValues.GetDiffFrom(newValues);

			if (diff.IsEmpty)
			{
				return null;
			}

			var isUndo = IsUndo;
			var updatedUtcTime = DateTime.UtcNow;

			return new Change(newChangeId(), ChangeType.Update, EntityType, EntityId, diff, newValues, isUndo, updatedUtcTime);
		}

		public Change CreateDelete(RandomSequence newChangeId)
		{
			var updatedUtcTime = DateTime.UtcNow;

			return new Change(newChangeId, ChangeType.Delete, EntityType, EntityId, EntityValues.Empty, NewValues, IsUndo, updatedUtcTime);
		}

		public Change CreateUndo(RandomSequence newChangeId)
		{
			if (ChangeType == ChangeType.Create)
			{
				// Undoing a create deletes the entity and keeps its values in NewValues.
				return new Change(newChangeId, ChangeType.Delete, EntityType, EntityId, EntityValues.Empty, NewValues, true, CreatedUtcTime);
			}

			if (ChangeType == ChangeType.Update)
			{
				// Rebuilds the state from before the update by laying OldValues over NewValues and
				// dropping null entries.
				var allValues = NewValues.AddOrReplaceWith(OldValues).RemoveNullValues();
				var diff = NewValues.GetDiffFrom(allValues);
				return new Change(newChangeId, ChangeType.Update, EntityType, EntityId, diff, allValues, true, CreatedUtcTime);
			}

			if (ChangeType == ChangeType.Delete)
			{
				// Undoing a delete recreates the entity from the values it had when deleted.
				return new Change(newChangeId, ChangeType.Create, EntityType, EntityId, EntityValues.Empty, NewValues, true, CreatedUtcTime);
			}

			throw new InvalidOperationException("Unknown change type");
		}

		public override string ToString()
		{
			return $"Change (ChangeId: {ChangeId}, ChangeType: {ChangeType}, EntityType: {EntityType}, EntityId: {EntityId}, OldValues: {OldValues}, NewValues: {NewValues}, CreatedUtcTime: {CreatedUtcTime})";
		}

		public Change UndoChanges(System.Collections.Generic.IEnumerable<string> fieldNames)
		{
			if (ChangeType != ChangeType.Update)
			{
				throw new InvalidOperationException("Cannot undo changes on change type " + ChangeType);
			}

			// For each named field that has an old value, NewValues reverts to that old value, and
			// the field is dropped from OldValues. The same ChangeId is kept. When no old values
			// remain, the update has nothing left to record and null is returned.
			var fieldIdSet = fieldNames.ToHashSet();

			var newValues = new EntityValues(NewValues.Select(kv => new System.Collections.Generic.KeyValuePair<string, object>(kv.Key, (fieldIdSet.Contains(kv.Key) && OldValues.ContainsKey(kv.Key)) ? OldValues[kv.Key] : NewValues[kv.Key])));
			var oldValues = new EntityValues(OldValues.Where(kv => !fieldIdSet.Contains(kv.Key)));

			if (oldValues.IsEmpty)
			{
				return null;
			}

			return new Change(ChangeId, ChangeType, EntityType, EntityId, oldValues, newValues, IsUndo, CreatedUtcTime);
		}

		public Change SquashWith(RandomSequence changeId, Change change)
		{
			if (change == null)
			{
				throw new ArgumentNullException(nameof(change));
			}

			// A change squashed with itself (by reference) is returned unchanged.
			if (change == this)
			{
				return change;
			}

			if (change.EntityId != EntityId)
			{
				throw new ArgumentException($"Change has invalid EntityId. Expected {EntityId}, but was {change.EntityId}");
			}

			if (change.EntityType != EntityType)
			{
				throw new ArgumentException($"Change has invalid entity type. Expected '{EntityType}', but was '{change.EntityType}'");
			}

			// A delete cannot be followed, and a create cannot follow, because the entity must
			// exist for the later change.
			if (this.ChangeType == ChangeType.Delete)
			{
				throw new ArgumentException($"Cannot squash change of change type '{this.ChangeType}'.");
			}

			if (change.ChangeType == ChangeType.Create)
			{
				throw new ArgumentException($"Cannot squash with change of change type '{change.ChangeType}'.");
			}

			if (this.ChangeType == ChangeType.Create)
			{
				if (change.ChangeType != ChangeType.Delete)
				{
					// A create followed by an update squashes into a single create holding the
					// later values. A create followed by a delete cancels out to null.
					return CreateNew(changeId, EntityType, EntityId, change.NewValues);
				}
				else
				{
					return null;
				}
			}

			// Treats the state before this update as a transient create with RandomSequence.Zero.
			// The later change is then applied to it. An update whose diff comes out empty yields
			// null.
			var update = CreateNew(RandomSequence.Zero, EntityType, EntityId, NewValues.AddOrReplaceWith(OldValues).RemoveNullValues());

			if (change.ChangeType != ChangeType.Delete)
			{
				return update.CreateUpdate(changeId, change.NewValues);
			}
			else
			{
				return update.CreateDelete(changeId);
			}
		}
	}
}
