namespace Plugins.AutoDeskInventor
{
    internal static class RetrieverFactory
    {
        /// <summary>
        /// Each call returns a new DocumentRetriever.
        /// </summary>
        internal static DocumentRetriever q()
        {
            return new DocumentRetriever();
        }
    }
}
