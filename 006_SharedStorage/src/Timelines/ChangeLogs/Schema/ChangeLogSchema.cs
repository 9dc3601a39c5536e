/*
 * Groups entity types by name under a schema type. On construction it orders them with
 * TopologicalSort, treating the types named by each type's reference fields as that type's
 * dependencies. CreateInherited returns a copy that has the same entity types under a new schema
 * type derived from the old one.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
	public class ChangeLogSchema
	{
		public ChangeLogSchemaType Type { get; private set; }
		public ReadOnlyDictionary<string, ChangeLogEntityType> EntityTypes { get; private set; }
		public ChangeLogEntityType[] EntityTypesSortedByDependencies { get; private set; }

		public ChangeLogSchema(ChangeLogSchemaType type, params ChangeLogEntityType[] entityTypes)
			: this(type, entityTypes.ToReadOnlyDictionary(et => et.Name, et => et))
		{
		}

		public ChangeLogSchema(ChangeLogSchemaType type, IEnumerable<ChangeLogEntityType> entityTypes)
			: this(type, entityTypes.ToReadOnlyDictionary(et => et.Name, et => et))
		{
		}

		public ChangeLogSchema(ChangeLogSchemaType type, ReadOnlyDictionary<string, ChangeLogEntityType> entityTypes)
		{
			Type = type;
			EntityTypes = entityTypes;
			// Referenced names are resolved through EntityTypes, so they have to name types in
			// this same schema; Distinct keeps a type that is referenced twice from being listed
			// twice.
			EntityTypesSortedByDependencies = TopologicalSort.Sort(
				EntityTypes.Values,
				et => EnumerateReferencedEntityTypeNames(et).Select(entityTypeName => EntityTypes[entityTypeName])
			);
		}

		public ChangeLogSchema CreateInherited(string name, System.Version version)
		{
			// The clone reuses the same EntityTypes dictionary and recomputes the sorted order;
			// only Type is replaced.
			var schema = Clone();
			schema.Type = new ChangeLogSchemaType(schema.Type, name, version);
			return schema;
		}

		private ChangeLogSchema Clone()
		{
			return new ChangeLogSchema(Type, EntityTypes);
		}

		private IEnumerable<string> EnumerateReferencedEntityTypeNames(ChangeLogEntityType entityType)
		{
			return entityType.Fields.Values.Where(f => f.ReferencedEntityTypeName != null).Select(f => f.ReferencedEntityTypeName).Distinct();
		}
	}
}
