// Stand-in for the client application's plug-in API: makes the activities and groups of a timeline.
namespace Finkit.ManicTime.Plugins.Timelines
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}
