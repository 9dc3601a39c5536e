/*
 * Links an entity's source id and type byte to its numeric entity id and current change sequence.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class EntitySourceMapEntry
    {
        public byte EntityTypeId { get; }
        public string EntitySourceId { get; }
        public int EntityId { get; }
        public int CurrentChangeSequence { get; }

        public EntitySourceMapEntry(byte entityTypeId, string entitySourceId, int entityId, int currentChangeSequence)
        {
            // Only the source id is checked. The type byte, entity id and change sequence accept
            // any value, including zero or negative numbers.
            if (entitySourceId == null)
            {
                throw new ArgumentNullException(nameof(entitySourceId));
            }

            EntityTypeId = entityTypeId;
            EntitySourceId = entitySourceId;
            EntityId = entityId;
            CurrentChangeSequence = currentChangeSequence;
        }
    }
}
