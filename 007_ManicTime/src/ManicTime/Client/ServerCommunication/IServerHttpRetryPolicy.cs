using System;

namespace ManicTime.Client.ServerCommunication
{
    public interface IServerHttpRetryPolicy
    {
        /// <summary>
        /// How long to wait before sending a request again after its failed attempt (1 for the
        /// first); null to give up and throw the failure.
        /// </summary>
        TimeSpan? GetRetryDelay(int failedAttempt, Exception exception);
    }
}
