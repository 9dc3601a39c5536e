/*
 * Adds helpers over EntityValues, mainly for fields that refer to other entities: GetEntityIds
 * reads such a field as one ID or an ID array, and UpdateEntityIds uses the entity type's schema
 * to find reference fields and rewrites their IDs through a map. The other methods forward to
 * ActivityTimeInterval.Get or build new EntityValues with keys added, replaced or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs
{
	public static class EntityValuesExtensions
	{
		public static object GetEntityIds(this EntityValues values, string fieldName)
		{
			// A missing field or a stored null gives null; a stored scalar comes back as a single
			// int and a stored sequence as int[], so the caller sees which shape the field had.
			if(!values.ContainsKey(fieldName))
				return null;

			var array = values.GetArrayOrDefault<int>(fieldName);
			return array != null && array.Length == 1 && !(values[fieldName] is System.Collections.IEnumerable) 
				? (object)array[0]
				: array;
		}

		public static EntityValues UpdateEntityIds(this EntityValues entityValues,
			ChangeLogEntityType entityType,
			IReadOnlyDictionary<int, int> entityIdMap)
		{
			// Only fields that reference another entity type and are present in the values are
			// examined.
			var referenceFields = entityType.Fields.Values
				.Where(f => f.ReferencedEntityTypeName != null && entityValues.ContainsKey(f.Name));

			var newValues = new Dictionary<string, object>();

			foreach(var referenceField in referenceFields)
			{
				var entityIds = entityValues.GetEntityIds(referenceField.Name);
				// IDs not in the map stay as they are, and a field is recorded only when the
				// mapping changed it. Example: the map {5:12} turns 5 into 12 and leaves [5,7] as
				// [12,7].
				if(entityIds is int)
				{
					var entityId = (int)entityIds;
					var newEntityId = ConvertEntityIdOrNull(entityId, entityIdMap);
					if(!EntityValues.ValuesEqual(entityIds, newEntityId))
						newValues.Add(referenceField.Name, newEntityId);
					continue;
				}

				if(entityIds is int[])
				{
					var newEntityIds = ((int[])entityIds).Select(id => ConvertEntityIdOrNull(id, entityIdMap)).ToArray();
					if(!EntityValues.ValuesEqual(entityIds, newEntityIds))
						newValues.Add(referenceField.Name, newEntityIds);
					continue;
				}

				if(entityIds != null)
					throw new InvalidOperationException(string.Format("Unexpected field type ({0}) for field {1} for entity type {2}", entityValues[referenceField.Name].GetType(), referenceField.Name, entityType.Name));
			}

			// Rebuilds only when some field changed; otherwise the same instance is returned.
			if(newValues.Any())
				return new EntityValues(entityValues.Select(kv => newValues.ContainsKey(kv.Key) ? new KeyValuePair<string, object>(kv.Key, newValues[kv.Key]) : kv));

			return entityValues;
		}

		private static int ConvertEntityIdOrNull(int entityId, IReadOnlyDictionary<int, int> entityIdMap)
		{
			return !entityIdMap.ContainsKey(entityId) ? entityId : entityIdMap[entityId];
		}

		public static ActivityTimeInterval GetActivityTimeInterval(this EntityValues values)
		{
			return ActivityTimeInterval.Get(values);
		}

		public static EntityValues AddOrReplaceWith(this EntityValues values, string key, object value)
		{
			return AddOrReplaceWith(values, new KeyValuePair<string, object>(key, value));
		}

		public static EntityValues AddOrReplaceWith(this EntityValues values, params KeyValuePair<string, object>[] keyValues)
		{
			return values.AddOrReplaceWith(new EntityValues(keyValues));
		}

		/// <summary>
		/// Keys that are not present are ignored.
		/// </summary>
		public static EntityValues Remove(this EntityValues values, params string[] keys)
		{
			return new EntityValues(values.Where(kv => !keys.Contains(kv.Key)));
		}
	}
}
