/*
 * Decides whether a server timeline setting covers a timeline, matching by the name of the
 * timeline's schema type and the given home.
 */
using Finkit.ManicTime.Shared.AppSettings.Settings;
using Shared.Storage.Timelines;
namespace ManicTime.Client.Synchronization
{
  public static class TimelineExtensions
  {
    public static bool IsIncludedByServerTimeline(this Timeline timeline, string timelineHome, SettingsServerTimeline serverTimeline)
    {
      var timelineType = timeline.Schema.Type.Name;
      return serverTimeline.Includes(timelineType, timelineHome);
    }
  }
}
