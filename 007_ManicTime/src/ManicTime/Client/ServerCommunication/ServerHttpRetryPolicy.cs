using System;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// A request that could not reach the server is sent twice more, after one and after two
    /// seconds.
    /// </summary>
    public class ServerHttpRetryPolicy : IServerHttpRetryPolicy
    {
        private const int MaxRetryCount = 2;

        public TimeSpan? GetRetryDelay(int failedAttempt, Exception exception)
        {
            return failedAttempt <= MaxRetryCount ? TimeSpan.FromSeconds(failedAttempt) : (TimeSpan?)null;
        }
    }
}
