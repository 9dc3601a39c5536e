using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Acrobat
{
    /// <summary>
    /// The plug-in's document retriever. What it reads from Acrobat is in no file, and no file
    /// calls a member of IDocumentRetreiver, so it has none.
    /// </summary>
    public class DocumentProvider : IDocumentRetreiver
    {
        public static DocumentProvider Create()
        {
            return new DocumentProvider();
        }
    }
}
