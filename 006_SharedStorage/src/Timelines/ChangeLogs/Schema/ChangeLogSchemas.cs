/*
 * Defines the built-in change log schemas. Group and GroupList are generic bases that describe
 * entity types and the fields referencing other entity types. The concrete schemas are derived
 * from them through CreateInherited with their own name and version. All lists the concrete
 * schemas, and GetDisplayName maps a schema type name to a readable label.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
	public class ChangeLogSchemas
	{
		/// <summary>
		/// The chain runs from activity to group through groupId, then from group to folder through
		/// folderId.
		/// </summary>
		public static readonly ChangeLogSchema Group = new ChangeLogSchema(
			new ChangeLogSchemaType(null, "ManicTime/Generic/Group", new Version(1, 0, 0, 0)),
			new ChangeLogEntityType(EntityTypes.Activity, null,
				new ChangeLogEntityField("groupId", EntityTypes.Group)),
			new ChangeLogEntityType(EntityTypes.Group, "key",
				new ChangeLogEntityField("folderId", EntityTypes.Folder)),
			new ChangeLogEntityType(EntityTypes.Folder, "key"));

		/// <summary>
		/// An activity points to one group list through groupListId, and a group list points to
		/// several groups through groupIds.
		/// </summary>
		public static readonly ChangeLogSchema GroupList = new ChangeLogSchema(
			new ChangeLogSchemaType(null, "ManicTime/Generic/GroupList", new Version(1, 0, 0, 0)),
			new ChangeLogEntityType(EntityTypes.Activity, null,
				new ChangeLogEntityField("groupListId", EntityTypes.GroupList)),
			new ChangeLogEntityType(EntityTypes.GroupList, "groupIds",
				new ChangeLogEntityField("groupIds", EntityTypes.Group)),
			new ChangeLogEntityType(EntityTypes.Group, "key"));

		/// <summary>
		/// Static fields initialize in text order, so the derived schemas must stay below Group and
		/// GroupList. Placed above them, they would call CreateInherited on a null field.
		/// </summary>
		public static readonly ChangeLogSchema Application = Group.CreateInherited(
			"ManicTime/Applications", new Version(1, 0, 0, 0));

		public static readonly ChangeLogSchema Document = Group.CreateInherited(
			"ManicTime/Documents", new Version(1, 0, 0, 0));

		public static readonly ChangeLogSchema ComputerUsage = Group.CreateInherited(
			"ManicTime/ComputerUsage", new Version(1, 0, 0, 0));

		public static readonly ChangeLogSchema Tag = GroupList.CreateInherited(
			"ManicTime/Tags", new Version(1, 0, 0, 0));

		public static readonly ChangeLogSchema PhoneCalls = Group.CreateInherited(
			"ManicTime/PhoneCalls", new Version(1, 0, 0, 0));

		public static readonly ChangeLogSchema Locations = Group.CreateInherited(
			"ManicTime/Locations", new Version(1, 0, 0, 0));

		/// <summary>
		/// The generic Group and GroupList bases are not part of All.
		/// </summary>
		public static readonly ChangeLogSchema[] All = {Application, Document, ComputerUsage, Tag, PhoneCalls, Locations};

		/// <summary>
		/// Keys are the derived schemas' type names, so this table must also stay below their
		/// declarations.
		/// </summary>
		private static readonly Dictionary<string, string> DisplayNames = new Dictionary<string, string>
		{
			{Application.Type.Name, "Application"},
			{Document.Type.Name, "Document"},
			{ComputerUsage.Type.Name, "Computer Usage"},
			{Tag.Type.Name, "Tag"},
			{ PhoneCalls.Type.Name, "Phone calls"},
			{Locations.Type.Name, "Locations"}
		};

		public static string GetDisplayName(string schemaTypeName)
		{
			// A name not in the table gets GetValueOrDefault's result instead of an exception.
			return DisplayNames.GetValueOrDefault(schemaTypeName);
		}
	}
}
