using System.Collections.Concurrent;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// The API version that worked with each server, one entry per server URL shared by every
    /// client of that server.
    /// </summary>
    public class ApiVersionCache
    {
        private readonly ConcurrentDictionary<string, ApiVersionCacheInstance> _instances = new ConcurrentDictionary<string, ApiVersionCacheInstance>();

        public ApiVersionCacheInstance Get(string serverUrl)
        {
            return _instances.GetOrAdd(serverUrl, _ => new ApiVersionCacheInstance());
        }
    }
}
