using System;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// The two sides of a timeline cannot be brought together as they are.
    /// </summary>
    public class TimelineSynchronizationException : Exception
    {
        public TimelineSynchronizationException(string message)
            : base(message)
        {
        }
    }
}
