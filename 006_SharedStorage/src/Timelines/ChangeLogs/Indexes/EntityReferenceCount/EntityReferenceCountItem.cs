/*
 * Immutable pair of an entity id and its new reference count, built as an insert or update row.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount {
  public class EntityReferenceCountItem {
    public EntityReferenceCountItem(int entityId, int referenceCount) {
      EntityId = entityId;
      ReferenceCount = referenceCount;
    }

    public int EntityId { get; }
    public int ReferenceCount { get; }
  }
}
