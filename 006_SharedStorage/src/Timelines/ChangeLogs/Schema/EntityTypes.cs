/*
 * String names of the entity types used in schema definitions and field references.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
	public static class EntityTypes
	{
		public static readonly string Activity = "activity";
		public static readonly string Group = "group";
		public static readonly string GroupList = "groupList";
		public static readonly string Folder = "folder";
	}
}
