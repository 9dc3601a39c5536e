/*
 * Loads the registry table creation script from an embedded resource once, when the class is first
 * used.
 */
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.DatabaseRegistry
{
	public static class DatabaseRegistryScripts
	{
		public static readonly string CreateDatabaseRegistry = ResourceHelper.GetStringResource(@"DatabaseRegistry.Scripts.CreateDatabaseRegistry.sql");
	}
}
