/*
 * Registry that maps a schema type name to the object building field changes for each kind of
 * operation: group, location group, tag group, group list and folder. Lookups use
 * GetValueOrDefault, so a schema missing from a table gives no exception, and callers must handle
 * the missing entry. PhoneCalls, for example, is in none of the tables.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
	internal class ChangeLogSchemaOperations
	{
		/// <summary>
		/// Locations is registered with LocationGroupOperations, so its Rename writes "name" and
		/// Archive works. Tag uses TagGroupOperations, whose Rename and ChangeFolder throw.
		/// </summary>
		private static readonly Dictionary<string, IChangeLogGroupOperations> GroupOperations = 
			new Dictionary<string, IChangeLogGroupOperations>
			{
				{ChangeLogSchemas.Tag.Type.Name, new TagGroupOperations()},
				{ChangeLogSchemas.ComputerUsage.Type.Name, new DefaultGroupOperations()},
				{ChangeLogSchemas.Application.Type.Name, new DefaultGroupOperations()},
				{ChangeLogSchemas.Document.Type.Name, new DefaultGroupOperations()},
				{ChangeLogSchemas.Locations.Type.Name, new LocationGroupOperations() }
			};

		/// <summary>
		/// This holds a separate LocationGroupOperations instance from the one in GroupOperations.
		/// </summary>
		private static readonly Dictionary<string, IChangeLogLocationGroupOperations> LocationGroupOperations =
			new Dictionary<string, IChangeLogLocationGroupOperations>
			{
				{ ChangeLogSchemas.Locations.Type.Name, new LocationGroupOperations() }
			};

		private static readonly Dictionary<string, IChangeLogTagGroupOperations> TagGroupOperations =
			new Dictionary<string, IChangeLogTagGroupOperations>
			{
				{ChangeLogSchemas.Tag.Type.Name, new TagGroupOperations()}
			};

		/// <summary>
		/// Only Tag is registered, matching that it is the only listed schema derived from
		/// GroupList.
		/// </summary>
		private static readonly Dictionary<string, IChangeLogGroupListOperations> GroupListOperations =
			new Dictionary<string, IChangeLogGroupListOperations>
			{
				{ChangeLogSchemas.Tag.Type.Name, new DefaultGroupListOperations()},
			};


		/// <summary>
		/// Document folders get DocumentFolderOperations, which treats website and file folders
		/// differently. Tag and Locations have no folder operations.
		/// </summary>
		private static readonly Dictionary<string, IChangeLogFolderOperations> FolderOperations =
			new Dictionary<string, IChangeLogFolderOperations>
			{
				{ChangeLogSchemas.ComputerUsage.Type.Name, new NameEqualsKeyFolderOperations()},
				{ChangeLogSchemas.Application.Type.Name, new NameEqualsKeyFolderOperations()},
				{ChangeLogSchemas.Document.Type.Name, new DocumentFolderOperations()}
			};

		public static IChangeLogGroupOperations Group(string schemaName)
		{
			return GroupOperations.GetValueOrDefault(schemaName);
		}

		public static IChangeLogLocationGroupOperations LocationGroup(string schemaName)
		{
			return LocationGroupOperations.GetValueOrDefault(schemaName);
		}

		public static IChangeLogTagGroupOperations TagGroup(string schemaName)
		{
			return TagGroupOperations.GetValueOrDefault(schemaName);
		}

		public static IChangeLogGroupListOperations GroupList(string schemaName)
		{
			return GroupListOperations.GetValueOrDefault(schemaName);
		}

		public static IChangeLogFolderOperations Folder(string schemaName)
		{
			return FolderOperations.GetValueOrDefault(schemaName);
		}
	}
}
