/*
 * Builds a SQLite connection string from an absolute file path; password is ignored, and without
 * createIfNotExists Mode=ReadWrite stops a missing file being created.
 */
using System.IO;

namespace Shared.Storage.Sqlite
{
    public class SqliteConnectionStringFactory : ISqliteConnectionStringFactory
    {
        public string CreateConnectionString(string databasePath, string password = "", bool createIfNotExists = false)
        {
            return $@"Data Source={Path.GetFullPath(databasePath)}" +
                   (createIfNotExists ? "" : ";Mode=ReadWrite");
        }
    }
}
