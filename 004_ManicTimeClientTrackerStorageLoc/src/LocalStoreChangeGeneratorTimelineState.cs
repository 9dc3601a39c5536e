/*
 * Holds a read-only snapshot of one timeline's update: the change id before it, the newest change
 * id and highest entity id after it, the generated changes and a map from entity id to entity key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreChangeGeneratorTimelineState
    {
        public string TimelineKey { get; private set; }

        public RandomSequence LastChangeIdBeforeUpdate { get; private set; }
        public RandomSequence LastChangeIdAfterUpdate { get; private set; }

        public int LastEntityIdAfterUpdate { get; private set; }

        public Change[] Changes { get; private set; }

        public ReadOnlyDictionary<int, object> EntityKeyByEntityId { get; private set; }

        public LocalStoreChangeGeneratorTimelineState(string timelineKey, RandomSequence lastChangeIdBeforeUpdate,
            int lastEntityIdBeforeUpdate, Change[] changes, IEnumerable<KeyValuePair<int, object>> entityKeyByEntityId)
        {
            TimelineKey = timelineKey;
            LastChangeIdBeforeUpdate = lastChangeIdBeforeUpdate;
            // The changes must be non-empty, since Last and Max throw on an empty array, and the
            // final element's ChangeId is taken as the newest one.
            LastChangeIdAfterUpdate = changes.Last().ChangeId;
            // For example, an entity id of 10 before the update and changes on entities 7 and 12
            // give 12.
            LastEntityIdAfterUpdate = Math.Max(lastEntityIdBeforeUpdate, changes.Max(c => c.EntityId));
            Changes = changes;
            EntityKeyByEntityId = entityKeyByEntityId.ToReadOnlyDictionary();
        }
    }
}
