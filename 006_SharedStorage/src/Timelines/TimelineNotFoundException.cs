/*
 * Exception that carries the key of a timeline that was not found, alongside a message naming it.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class TimelineNotFoundException : Exception
    {
        public string TimelineKey { get; private set; }

        public TimelineNotFoundException(string timelineKey) : base($"Timeline not found: {timelineKey}")
        {
            TimelineKey = timelineKey;
        }
    }
}
