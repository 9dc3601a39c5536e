// Stand-in for the client application's plug-in API: makes a new timeline of a registered type.
namespace Finkit.ManicTime.Plugins.Timelines
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }
}
