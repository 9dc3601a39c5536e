// Stand-in for the tracker's application tracking: the document found for an application window,
// valid while that window keeps the title it had (the only option, All).
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class DocumentCache
    {
        private readonly ApplicationInfo _applicationInfo;

        public DocumentCache(ApplicationInfo applicationInfo, DocumentInfo document, DocumentCacheOption option)
        {
            _applicationInfo = applicationInfo;
            Document = document;
        }

        public DocumentInfo Document { get; }

        public bool HasDocument => Document != null;

        public bool IsValid(ApplicationInfo applicationInfo)
        {
            return applicationInfo.MainWindowHwnd == _applicationInfo.MainWindowHwnd
                && applicationInfo.WindowTitle == _applicationInfo.WindowTitle;
        }
    }
}
