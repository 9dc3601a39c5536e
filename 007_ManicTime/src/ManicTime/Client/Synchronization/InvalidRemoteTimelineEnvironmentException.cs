using System;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// The server's timeline is homed on another device than the local one.
    /// </summary>
    public class InvalidRemoteTimelineEnvironmentException : Exception
    {
        public InvalidRemoteTimelineEnvironmentException(string timelineKey, string localEnvironmentId, string remoteEnvironmentId)
            : base("Timeline '" + timelineKey + "' is homed in environment '" + localEnvironmentId + "' here and in '" + remoteEnvironmentId + "' on the server.")
        {
        }
    }
}
