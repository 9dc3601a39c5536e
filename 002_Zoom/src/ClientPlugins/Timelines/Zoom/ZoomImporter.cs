using System;
using System.Collections.Generic;
using ClientPlugins.Timelines.Zoom.Models;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
#if PRERELEASE
using Finkit.ManicTime.Plugins.Unstable.Timelines;
#endif
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.Zoom
{
    public class ZoomImporter
    {
        public static Activity[] GetEvents(ZoomTimeline timeline,
                                           Func<Group> getNewGroup,
                                           Func<Activity> getNewActivity,
                                           DateTime from,
                                           DateTime to,
                                           ZoomService zoomService,
                                           TimeSpan dayStartShift)
        {
            var meetings = zoomService.GetMeetings(from, to, timeline).Result;
            return GetActivities(getNewActivity, getNewGroup, meetings, from, to, dayStartShift);
        }

        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, ZoomMeeting[] meetings, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activityGroup = getNewGroup();
            activityGroup.DisplayName = "Zoom live";
            activityGroup.DisplayKey = activityGroup.DisplayName;
            activityGroup.Color = ColorHelper.RgbValuesToColor(0, 119, 203);
            activityGroup.SourceId = "ZoomLive";
            var activities = new List<Activity>();

            foreach (var meeting in meetings)
            {
                var meetingEndTime = meeting.StartTime.AddMinutes(meeting.DurationInMinutes);
                if (meeting.StartTime.ToLocalTime() >= to || meetingEndTime.ToLocalTime() <= from)
                {
                    continue;
                }

                var activity = getNewActivity();
                activity.SourceId = meeting.Uuid;
                activity.DisplayName = meeting.Topic;
                activity.AdditionalData = meeting.JoinUrl;
                activity.Group = activityGroup;
                activity.StartTime = from > meeting.StartTime.ToLocalTime() ? from : meeting.StartTime.ToLocalTime();
                activity.EndTime = to < meetingEndTime.ToLocalTime() ? to : meetingEndTime.ToLocalTime();
                
                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}
