/*
 * Log entry that wraps a batch of events, tagging each with its runtime class name and copying the
 * sequence into an array.
 */
using System.Collections.Generic;
using System.Linq;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class EventBatchCreated
    {
        public EventBatchEvent[] Events { get; set; }

        public EventBatchCreated(IEnumerable<object> events)
        {
            Events = events
                .Select(e => new EventBatchEvent { EventType = e.GetType().Name, Event = e })
                .ToArray();
        }
    }
}
