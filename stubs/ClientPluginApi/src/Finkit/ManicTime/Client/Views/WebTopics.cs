// Stand-in for the client application's help topics: the client's help addresses aren't known,
// so each topic is its own name.
namespace Finkit.ManicTime.Client.Views
{
    public static class WebTopics
    {
        public const string HelpAddZoomTimeline = nameof(HelpAddZoomTimeline);
    }
}
