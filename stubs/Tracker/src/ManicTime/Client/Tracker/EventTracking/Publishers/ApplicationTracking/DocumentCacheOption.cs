// Stand-in for the tracker's application tracking: what a cached document is checked against.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public enum DocumentCacheOption
    {
        /// <summary>
        /// The window and its title.
        /// </summary>
        All
    }
}
