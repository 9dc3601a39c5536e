/*
 * Holds one logged event together with its short runtime type name.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class EventBatchEvent
    {
        public string EventType { get; set; }
        public object Event { get; set; }
    }
}
