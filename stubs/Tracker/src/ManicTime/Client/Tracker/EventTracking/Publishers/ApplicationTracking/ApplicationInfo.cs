using System;

// Stand-in for the tracker's application tracking: the application window being tracked.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public IntPtr MainWindowHwnd { get; set; }

        public string WindowTitle { get; set; }
    }
}
