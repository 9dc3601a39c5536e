/*
 * An immutable pair of a connection string and a flag for pooled connections, both fixed by the
 * constructor.
 */
namespace Shared.Storage.Sqlite
{
    public class SqliteDatabaseParameters
    {
        public string ConnectionString { get; private set; }
        public bool UseConnectionPool  { get; private set; }

        public SqliteDatabaseParameters(string connectionString, bool useConnectionPool)
        {
            ConnectionString = connectionString;
            UseConnectionPool = useConnectionPool;
        }
    }
}
