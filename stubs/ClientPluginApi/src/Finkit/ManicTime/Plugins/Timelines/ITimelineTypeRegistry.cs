using System;
using Finkit.ManicTime.Plugins.Activities;

// Stand-in for the client application's plug-in API: where a plug-in registers its timeline types,
// keyed by the type's Guid.
namespace Finkit.ManicTime.Plugins.Timelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(Guid timelineTypeGuid, Func<Timeline> createTimeline);

        void RegisterTimelineEntityFactory(Guid timelineTypeGuid, Func<Activity> createActivity);
    }
}
