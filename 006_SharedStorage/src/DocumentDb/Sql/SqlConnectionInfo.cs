/*
 * Immutable connection settings made of a connection string, a separate password and optional pool
 * settings. The With methods return altered copies, which recompute the pool key.
 */
namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlConnectionInfo
    {
        public string ConnectionString { get; }
        public string Password { get; }
        public SqlConnectionPoolInfo ConnectionPoolInfo { get; }
        public string ConnectionPoolKey { get; }

        public SqlConnectionInfo(string connectionString, string password, SqlConnectionPoolInfo connectionPoolInfo)
        {
            ConnectionString = connectionString;
            Password = password;
            ConnectionPoolInfo = connectionPoolInfo;
            // The password and pool name are part of the key, so settings that differ only in
            // password or pool get different keys. A null pool gives an empty trailing name.
            ConnectionPoolKey = connectionString + ";" + password + ";" + ConnectionPoolInfo?.Name;
        }

        public override string ToString()
        {
            // The password is shown as four asterisks, or as nothing when it is null.
            return "ConnectionString: " + ConnectionString + ", Password: " + (Password == null ? null : "****");
        }

        public SqlConnectionInfo WithPassword(string password)
        {
            return new SqlConnectionInfo(ConnectionString, password, ConnectionPoolInfo);
        }

        public SqlConnectionInfo WithConnectionString(string connectionString)
        {
            return new SqlConnectionInfo(connectionString, Password, ConnectionPoolInfo);
        }
    }
}
