/*
 * Immutable connection settings read from configuration, each of which may be null when absent.
 */
namespace Shared.Storage.Databases.Sql
{
    public class ConnectionSettingsDto
    {
        public string ConnectionString { get; }
        public string Password { get; }
        /// <summary>
        /// When null, GetConnectionInfo builds a SqlConnectionInfo with no pool info.
        /// </summary>
        public ConnectionPoolSettingsDto ConnectionPool { get; }

        public ConnectionSettingsDto(string connectionString, string password, ConnectionPoolSettingsDto connectionPool)
        {
            ConnectionString = connectionString;
            Password = password;
            ConnectionPool = connectionPool;
        }
    }
}
