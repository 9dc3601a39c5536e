/*
 * Collects the changes generated for a single timeline during one update. Id counters start from
 * the stored timeline's last change id and entity id, and callers draw new ids from
 * UpdateLastChangeId and UpdateLastEntityId. Generated changes are recorded with AddChange. Group
 * changes are looked up by group key and the latest change is tracked per activity id. GetChanges
 * and GetEntityKeysByEntityIds return array copies of what was gathered.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreProcessingTimelineState
    {
        
        private readonly Dictionary<int, object> _entityKeyByEntityId = new Dictionary<int, object>();
        private readonly List<Change> _changes = new List<Change>();
        /// <summary>
        /// Maps a group key to its change and is filled by AddChange for group entities and by
        /// SetGroupChange, which may store null, so TryGetGroupChangeByGroupKey can succeed with a
        /// null change.
        /// </summary>
        private readonly Dictionary<string, Change> _groupChangeCache = new Dictionary<string, Change>();
        /// <summary>
        /// Holds the latest change per activity id, apart from _changes and without entries in the
        /// entity key map.
        /// </summary>
        private readonly Dictionary<int, Change> _lastChangeByActivityId = new Dictionary<int, Change>();

        private readonly Timeline _timelineBeforeUpdate;
        private RandomSequence _lastChangeId;
        private int _lastEntityId;

        
        public RandomSequence LastChangeIdBeforeUpdate { get; }

        public int LastEntityIdBeforeUpdate { get; }


        public Timeline Timeline => _timelineBeforeUpdate;
        public string TimelineKey => _timelineBeforeUpdate.TimelineKey;
        public ChangeLogSchema TimelineSchema => _timelineBeforeUpdate.Schema;
        

        public bool ContainsChanges => _changes.Any();


        public LocalStoreProcessingTimelineState(Timeline timeline)
        {
            _timelineBeforeUpdate = timeline;
            LastChangeIdBeforeUpdate = timeline.GetLastChangeId();
            // The counters continue from the stored values so that new ids follow existing ones,
            // while the BeforeUpdate properties keep the starting values.
            _lastChangeId = LastChangeIdBeforeUpdate;
            LastEntityIdBeforeUpdate = timeline.EntityId;
            _lastEntityId = LastEntityIdBeforeUpdate;
        }

        
        public Change[] GetChanges()
        {
            return _changes.ToArray();
        }

        
        public object GetEntityKeyByEntityId(int entityId)
        {
            return _entityKeyByEntityId.GetValueOrDefault(entityId);
        }
        

        public KeyValuePair<int, object>[] GetEntityKeysByEntityIds()
        {
            return _entityKeyByEntityId.ToArray();
        }


        public bool TryGetGroupChangeByGroupKey(string groupKey, out Change change)
        {
            return _groupChangeCache.TryGetValue(groupKey, out change);
        }

        public void SetGroupChange(string groupKey, Change change)
        {
            _groupChangeCache[groupKey] = change;
            // A null change is cached under its key but has no entity id to map.
            if (change != null)
                _entityKeyByEntityId[change.EntityId] = groupKey;
        }


        public RandomSequence UpdateLastChangeId()
        {
            // With no previous change id a new sequence is created; otherwise the next value
            // follows the last one handed out.
            _lastChangeId = _lastChangeId == null ? RandomSequence.CreateNew() : _lastChangeId.Next();
            return _lastChangeId;
        }

        public int UpdateLastEntityId()
        {
            // For example, a timeline at entity id 5 hands out 6 and then 7, whether or not
            // AddChange is called with them.
            _lastEntityId++;
            return _lastEntityId;
        }

        public void AddChange(Change change, object entityKey)
        {
            _changes.Add(change);
            _entityKeyByEntityId[change.EntityId] = entityKey;
            // Group entity keys are expected to be strings, and the cast throws for any other key
            // type.
            if (change.EntityType == EntityTypes.Group)
                _groupChangeCache[(string) entityKey] = change;
        }


        public Change GetLastChangeByActivityId(int activityId)
        {
            return _lastChangeByActivityId.GetValueOrDefault(activityId);
        }

        public void SetLastChangeByActivityId(int activityId, Change change)
        {
            _lastChangeByActivityId[activityId] = change;
        }

        
        /// <summary>
        /// Returns the dictionary's live value collection, so later SetLastChangeByActivityId calls
        /// show through it.
        /// </summary>
        public IEnumerable<Change> GetLastActivityChanges()
        {
            return _lastChangeByActivityId.Values;
        }

    }
}
