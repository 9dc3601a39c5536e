/*
 * Converts a change-log Change to and from a serializable form. ChangeId is written as formatted
 * text and ChangeType as a number, while entity values and creation time pass through as they are.
 * Both directions return null for null input.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Serialization.Dtos
{
    public class ChangeDto
    {
        public string ChangeId { get; set; }
        public int ChangeType { get; set; }
        public string EntityType { get; set; }
        public int EntityId { get; set; }
        public EntityValues OldValues { get; set; }
        public EntityValues NewValues { get; set; }
        public DateTime CreatedUtcTime { get; set; }

        public static ChangeDto CreateFrom(Change change)
        {
            // ChangeType is cast to byte before it is stored in the int field, so the stored
            // number is the enum's byte value.
            return change == null
                ? null
                : new ChangeDto
                  {
                      ChangeId = change.ChangeId?.Format(),
                      ChangeType = (byte) change.ChangeType,
                      EntityType = change.EntityType,
                      EntityId = change.EntityId,
                      OldValues = change.OldValues,
                      NewValues = change.NewValues,
                      CreatedUtcTime = change.CreatedUtcTime
                  };
        }
    }


    public static class ChangeDtoExtensions
    {
        /// <summary>
        /// ChangeId is read back with RandomSequence.Parse. The seventh constructor argument is
        /// always false, because the DTO has no field that holds it.
        /// </summary>
        public static Change CreateChange(this ChangeDto dto)
        {
            return dto == null
                ? null
                : new Change
                  (RandomSequence.Parse(dto.ChangeId)
                    , (ChangeType) (byte) dto.ChangeType
                    , dto.EntityType
                    , dto.EntityId
                    , dto.OldValues
                    , dto.NewValues
                    , false
                    , dto.CreatedUtcTime
                  );
        }
    }
}
