/*
 * Supplies a timeline's activities for a range of day numbers by asking ZoomImporter for each
 * day's Zoom events, newest day first. Enumerate is a lazy iterator, so credentials are set and
 * events fetched only as the caller consumes the sequence.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using JetBrains.Annotations;

namespace ClientPlugins.Timelines.Zoom
{
  public class ZoomActivityFetcher : IActivityFetcher
  {
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Authentication.ZoomCredentials _credentials;
    private readonly ZoomService _zoomService;
    private readonly GlobalAppSettings _globalAppSettings;

    public ZoomActivityFetcher([NotNull] ITimelineEntityFactory timelineEntityFactory,
      [NotNull] ZoomService zoomService, [NotNull] GlobalAppSettings globalAppSettings,
      Authentication.ZoomCredentials credentials)
    {
      _timelineEntityFactory = timelineEntityFactory;
      _zoomService = zoomService;
      _globalAppSettings = globalAppSettings;
      _credentials = credentials;
    }

    [NotNull]
    public IEnumerable<Activity> Enumerate([NotNull] Timeline timeline, int startDate, int endDate,
      [CanBeNull] string query,
      bool matchAdditionalData)
    {
      // Read once per enumeration, so every day in the range uses the same shift.
      var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
      // Counts down: with startDate 3 and endDate 5, days 5, 4 and 3 are fetched in that order; if
      // endDate is below startDate nothing is yielded.
      for (var day = endDate; day >= startDate; --day)
      {
        var zoomTimeline = (ZoomTimeline)timeline;
        if (zoomTimeline.AccessToken != null)
        {
          // Only a timeline carrying a token overwrites the shared credentials; otherwise whatever
          // was set earlier stays in use.
          _credentials.SetGlobalCredentialsFromTimelineOptions(zoomTimeline);
        }

        // The window runs from the shifted start of this day to the shifted start of the next, so
        // consecutive days do not overlap or leave gaps.
        var result = ZoomImporter.GetEvents(zoomTimeline, () => _timelineEntityFactory.Create<Group>(timeline),
          () => _timelineEntityFactory.Create<Activity>(timeline),
          WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
          WindowsDayStartShiftHelper.AsStartDateTime(day + 1, dayStartShift), _zoomService, dayStartShift);

        foreach (var record in result)
        {
          yield return record;
        }
      }
    }
  }
}
