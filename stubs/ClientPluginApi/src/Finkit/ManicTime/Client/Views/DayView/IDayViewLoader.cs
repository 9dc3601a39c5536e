using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

// Stand-in for the client application's plug-in API: loads the activities of timelines for the day
// view; the result of each timeline, or the error, goes to the callback.
namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}
