/*
 * Immutable connection pool settings read from configuration; each value is null when unset.
 */
namespace Shared.Storage.Databases.Sql
{
    public class ConnectionPoolSettingsDto
    {
        public int? MinConnections { get; }
        public int? MaxConnections { get; }
        /// <summary>
        /// Read as seconds: GetConnectionInfo turns it into a TimeSpan with TimeSpan.FromSeconds,
        /// so 300 means five minutes.
        /// </summary>
        public int? MaxConnectionIdleTime { get; }

        public ConnectionPoolSettingsDto(int? minConnections, int? maxConnections, int? maxConnectionIdleTime)
        {
            MinConnections = minConnections;
            MaxConnections = maxConnections;
            MaxConnectionIdleTime = maxConnectionIdleTime;
        }
    }
}
