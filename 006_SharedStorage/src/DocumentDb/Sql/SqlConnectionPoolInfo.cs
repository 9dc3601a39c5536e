/*
 * Named set of optional pool limits, where null means the limit is not set. The name also feeds
 * into SqlConnectionInfo's pool key.
 */
using System;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlConnectionPoolInfo
    {
        public string Name { get; }
        public int? MinConnections { get; }
        public int? MaxConnections { get; }
        public TimeSpan? MaxConnectionIdleTime { get; }

        public SqlConnectionPoolInfo(string name, int? minConnections, int? maxConnections, TimeSpan? maxConnectionIdleTime)
        {
            Name = name;
            MinConnections = minConnections;
            MaxConnections = maxConnections;
            MaxConnectionIdleTime = maxConnectionIdleTime;
        }
    }
}
