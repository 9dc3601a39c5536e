/*
 * Creates a new DocumentRetriever on every call, without caching.
 */
namespace Plugins.AutoDeskInventor
{
    internal static class RetrieverFactory
    {
        internal static DocumentRetriever Create()
        {
            return new DocumentRetriever();
        }
    }
}
