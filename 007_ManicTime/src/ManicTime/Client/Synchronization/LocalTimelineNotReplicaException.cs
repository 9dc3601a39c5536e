using System;

namespace ManicTime.Client.Synchronization
{
    public class LocalTimelineNotReplicaException : Exception
    {
        /// <summary>
        /// The key follows the message, as "message Timeline: 'key'.".
        /// </summary>
        public LocalTimelineNotReplicaException(string message, string timelineKey)
            : base(message + " Timeline: '" + timelineKey + "'.")
        {
        }
    }
}
