// Stand-in for the tracker's application tracking: the document open in an application.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class DocumentInfo
    {
        public string Path { get; set; }
    }
}
