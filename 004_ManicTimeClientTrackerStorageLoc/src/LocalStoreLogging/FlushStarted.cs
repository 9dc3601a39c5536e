/*
 * Empty marker entry; when logged, only its type name carries information.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class FlushStarted
    {
    }
}
