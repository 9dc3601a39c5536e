// Stand-in for the tracker's application tracking: a plug-in registers its document retriever
// under this interface (spelt as the plug-ins spell it). No file calls a member of it.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
    }
}
