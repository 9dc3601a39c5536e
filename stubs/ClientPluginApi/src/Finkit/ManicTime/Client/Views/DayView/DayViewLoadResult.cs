using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;

// Stand-in for the client application's plug-in API: what a day-view loader found for a timeline,
// with the timeline's new timestamp (null: unchanged).
namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }

        public Folder[] Folders { get; }

        public object Timestamp { get; }
    }
}
