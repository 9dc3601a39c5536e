/*
 * Maps a derived schema name to the name of its generic base timeline type.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
	public static class SchemaToTimelineTypeNameConverter
	{
		private static readonly Dictionary<string, string> _genericTypeNameBySchemaName =
			new Dictionary<string, string>
			{
				{ChangeLogSchemas.Application.Type.Name, "ManicTime/Generic/Group"},
				{ChangeLogSchemas.Document.Type.Name, "ManicTime/Generic/Group"},
				{ChangeLogSchemas.ComputerUsage.Type.Name, "ManicTime/Generic/Group"},
				{ChangeLogSchemas.Tag.Type.Name, "ManicTime/Generic/GroupList"}
			};

		public static string GetGenericTimelineTypeName(string typeName)
		{
			// The indexer throws KeyNotFoundException for names missing from the table, such as
			// PhoneCalls and Locations.
			return _genericTypeNameBySchemaName[typeName];
		}
	}
}
