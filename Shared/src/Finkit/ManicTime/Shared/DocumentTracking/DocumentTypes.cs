namespace Finkit.ManicTime.Shared.DocumentTracking
{
    /// <summary>
    /// The kinds of tracked documents; each is also the key of its folder in the documents timeline.
    /// </summary>
    public static class DocumentTypes
    {
        public const string WebSite = "ManicTime/WebSites";
        public const string File = "ManicTime/Files";
    }
}
