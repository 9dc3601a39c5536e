// Stand-in for the client's tracker: the document (a file or a web site) open in the application in front from this time on.
namespace ManicTime.Client.Tracker.EventTracking.TrackerEvents
{
    public class ActiveDocumentEvent : TrackerEvent
    {
        /// <summary>
        /// One of DocumentTypes: ManicTime/Files or ManicTime/WebSites.
        /// </summary>
        public string DocumentType { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
