/*
 * Pairs one command object with its runtime class name for logging.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class CommandBatchCommand
    {
        public string CommandType { get; set; }
        public object Command { get; set; }
    }
}
