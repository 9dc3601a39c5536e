/*
 * Loads Zoom events for a day view inside a work item queued through ThreadHelper and reports
 * results through onLoadComplete. Timelines are handled one after another, and each gets its own
 * callback with a one-entry dictionary, so a failure on one is logged and reported without
 * stopping the rest. The outer catch handles anything escaping the per-timeline catch, such as the
 * callback throwing from there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using JetBrains.Annotations;

namespace ClientPlugins.Timelines.Zoom
{
  public class ZoomDayViewLoader : IDayViewLoader
  {
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly ZoomService _zoomService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly Authentication.ZoomCredentials _credentials;

    public ZoomDayViewLoader([NotNull] ITimelineEntityFactory timelineEntityFactory,
      [NotNull] ZoomService zoomService, [NotNull] GlobalAppSettings globalAppSettings,
      Authentication.ZoomCredentials credentials)
    {
      _timelineEntityFactory = timelineEntityFactory;
      _zoomService = zoomService;
      _globalAppSettings = globalAppSettings;
      _credentials = credentials;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
      DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
      ThreadHelper.QueueUserWorkItem(() =>
      {
        try
        {
          foreach (var timeline in timelinesWithTimestamps.Keys)
          {
            try
            {
              var zoomTimeline = (ZoomTimeline)timeline;
              
              // Only a timeline carrying a token replaces the shared credentials used by later
              // calls.
              if (zoomTimeline.AccessToken != null)
              {
                _credentials.SetGlobalCredentialsFromTimelineOptions(zoomTimeline);
              }

              // The requested local range is the fetch window itself; the timestamp values in the
              // dictionary are not used.
              var events = ZoomImporter.GetEvents(zoomTimeline, () 
                => _timelineEntityFactory.Create<Group>(timeline), 
                () 
                  => _timelineEntityFactory.Create<Activity>(timeline), fromLocalTime, toLocalTime,
                _zoomService, _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan());

              // Success result carries the events, an empty folder array and null for the last
              // argument.
              onLoadComplete(
                new[] { timeline }.ToDictionary(t => t, t =>
                  new DayViewLoadResult(events, new Folder[0], null)), null);
            }
            catch (Exception e)
            {
              ApplicationLog.WriteError(e);
              // This timeline is reported with a null result and the error, then the loop moves
              // on.
              onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
            }
          }
        }
        catch (Exception e)
        {
          ApplicationLog.WriteError(e);
          // Every timeline gets a null result here, including ones already reported as loaded.
          onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
        }
      });
    }
  }
}
