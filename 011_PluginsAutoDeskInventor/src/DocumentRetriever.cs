using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.AutoDeskInventor
{
    /// <summary>
    /// The plug-in's document retriever. What it reads from Inventor is in no file, and no file
    /// calls a member of IDocumentRetreiver, so it has none.
    /// </summary>
    public class DocumentRetriever : IDocumentRetreiver
    {
    }
}
