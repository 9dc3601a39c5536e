/*
 * Wire form of one change-log entry that converts to and from the storage Change type. Create
 * turns the id into text with Format and the change type into its enum name. CreateChange reverses
 * both with RandomSequence.Parse and Enum.Parse, so these strings must round-trip unchanged.
 */
using Finkit.ManicTime.Shared;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using System;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3ChangeResource
  {
    public string ChangeId { get; set; }
    public string ChangeType { get; set; }
    public int EntityId { get; set; }
    public string EntityType { get; set; }
    public EntityValues OldValues { get; set; }
    public EntityValues NewValues { get; set; }

    /// <summary>
    /// A null change gives null; the entity fields and value sets are assigned as they are.
    /// </summary>
    public static V3ChangeResource Create(Change change)
    {
      return change == null ? null : new V3ChangeResource
      {
        ChangeId = change.ChangeId.Format(),
        ChangeType = change.ChangeType.ToString(),
        EntityId = change.EntityId,
        EntityType = change.EntityType,
        OldValues = change.OldValues,
        NewValues = change.NewValues
      };
    }

    /// <summary>
    /// Enum.Parse throws on a name that is not a member of ChangeType. The last two constructor
    /// arguments are the literal false and Clock.DateTimeUtcNow(), so they come from this client at
    /// conversion time and not from the payload.
    /// </summary>
    public Change CreateChange()
    {
      return new Change(
        RandomSequence.Parse(ChangeId),
        (Shared.Storage.Timelines.ChangeLogs.ChangeType)Enum.Parse(typeof(Shared.Storage.Timelines.ChangeLogs.ChangeType), ChangeType),
        EntityType,
        EntityId,
        OldValues,
        NewValues,
        false,
        Clock.DateTimeUtcNow());
    }
  }
}
