/*
 * String names for database types, with Other set to null.
 */
namespace Shared.Storage.Databases
{
    public static class DatabaseTypes
    {
        public static string Core = "Core";
        public static string Reporting = "Reporting";
        public static string Other = null;
    }
}
