/*
 * Gives timeline storage its own DocumentDatabase type, passing the SQL provider, SQL document
 * database and connection info unchanged to the base constructor.
 */
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class TimelineDocumentDatabase : Shared.Storage.DocumentDb.DocumentDatabase
    {
        public TimelineDocumentDatabase(
            ISqlDatabaseProvider databaseProvider,
            SqlDocumentDatabase documentDatabase,
            SqlConnectionInfo connectionInfo)
            : base(databaseProvider, documentDatabase, connectionInfo)
        {
        }
    }
}
