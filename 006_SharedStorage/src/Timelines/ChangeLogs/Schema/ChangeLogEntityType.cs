/*
 * Describes one entity type in a change log schema: its name, its key field, and its fields looked
 * up by field name.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
	public class ChangeLogEntityType
	{
		public string Name { get; private set; }
		public string KeyFieldName { get; private set; }

		public ReadOnlyDictionary<string, ChangeLogEntityField> Fields { get; private set; }

		public ChangeLogEntityType(string name, string keyFieldName, params ChangeLogEntityField[] fields)
			: this(name, keyFieldName, (IEnumerable<ChangeLogEntityField>)fields)
		{
		}

		public ChangeLogEntityType(string name, string keyFieldName, IEnumerable<ChangeLogEntityField> fields)
		{
			Name = name;
			KeyFieldName = keyFieldName;
			// Fields.Values is what UpdateEntityIds and ChangeLogSchema scan to find reference
			// fields.
			Fields = fields.ToReadOnlyDictionary(f => f.Name, f => f);
		}
	}
}
