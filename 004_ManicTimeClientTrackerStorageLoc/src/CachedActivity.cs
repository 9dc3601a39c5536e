using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting
{
    /// <summary>
    /// An activity's last known change with its group's key. A stale one may have been changed in
    /// the store since, so its change is looked up again before it is built on.
    /// </summary>
    public class CachedActivity
    {
        public CachedActivity(Change change, string groupKey, bool isStale = false)
        {
            Change = change;
            GroupKey = groupKey;
            IsStale = isStale;
        }

        public Change Change { get; }

        public string GroupKey { get; }

        public bool IsStale { get; }

        public CachedActivity SetStale()
        {
            return new CachedActivity(Change, GroupKey, true);
        }
    }
}
