using System;

namespace ManicTime.Client.Synchronization
{
    public class RemoteTimelineNotFoundException : Exception
    {
        /// <summary>
        /// Carries only a fixed message, with no timeline key and no inner exception.
        /// </summary>
        public RemoteTimelineNotFoundException()
            : base("Remote timeline not found.")
        {
        }
    }
}
