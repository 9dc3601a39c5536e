using Finkit.ManicTime.Shared.DocumentTracking;

namespace ManicTime.Client.DocumentTracking
{
    /// <summary>
    /// The folder of the documents timeline that holds the groups of a document type.
    /// </summary>
    public static class DocumentFolderKeyMapper
    {
        /// <summary>
        /// Each document type is the key of its folder; null for a type that has no folder.
        /// </summary>
        public static string Get(string documentType)
        {
            return documentType == DocumentTypes.WebSite || documentType == DocumentTypes.File ? documentType : null;
        }
    }
}
