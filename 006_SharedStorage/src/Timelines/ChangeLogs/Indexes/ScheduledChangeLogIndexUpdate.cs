/*
 * Immutable description of one queued index update. The scheduler matches entries by IndexName and
 * ChangeLogKey and orders them by Priority, and ForceUpdateToLastChange makes the updater skip the
 * default maximum sequence.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes {
  public class ScheduledChangeLogIndexUpdate {
    public ScheduledChangeLogIndexUpdate(string indexName, string changeLogKey,
      string timelineKey, ChangeLogSchema schema, bool forceUpdateToLastChange, int priority) {
      IndexName = indexName;
      ChangeLogKey = changeLogKey;
      TimelineKey = timelineKey;
      Schema = schema;
      ForceUpdateToLastChange = forceUpdateToLastChange;
      Priority = priority;
    }

    public string IndexName { get; }

    public string ChangeLogKey { get; }

    public string TimelineKey { get; }

    public ChangeLogSchema Schema { get; }

    public bool ForceUpdateToLastChange { get; }

    public int Priority { get; }
  }
}
