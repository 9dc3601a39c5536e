using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Plugins.Timelines;

// Stand-in for the client application's timeline store as a plug-in reaches it: saving a timeline
// gives it a new timestamp.
namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp++;
            return Task.FromResult(timeline);
        }
    }
}
