/*
 * Update protocols that serializers honoring EnumMember write as these strings instead of as
 * numbers.
 */
using System.Runtime.Serialization;

namespace Shared.Storage.Timelines
{
    public enum TimelineUpdateProtocol
    {
        [EnumMember(Value = "Activities")]
        Activities = 0,
        [EnumMember(Value = "Changes")]
        Changes = 1
    }
}
