using System;

namespace ManicTime.Client.Synchronization
{
    public class LocalTimelineNotFoundException : Exception
    {
        /// <summary>
        /// Carries only a fixed message, with no timeline key and no inner exception.
        /// </summary>
        public LocalTimelineNotFoundException()
            : base("Local timeline not found.")
        {
        }
    }
}
