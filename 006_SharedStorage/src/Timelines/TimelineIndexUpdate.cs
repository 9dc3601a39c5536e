/*
 * Pairs an index update task with the maximum sequence it was started for; TimelineIndexService
 * awaits these tasks when indexing stops.
 */
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public class TimelineIndexUpdate
    {
        public Task<ChangeLogIndex> Task { get; }
        public int? MaxSequence { get; }

        public TimelineIndexUpdate(Task<ChangeLogIndex> task, int? maxSequence)
        {
            Task = task;
            MaxSequence = maxSequence;
        }
    }
}
