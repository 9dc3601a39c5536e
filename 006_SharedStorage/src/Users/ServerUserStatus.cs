/*
 * User account states with fixed numbers, and EnumMember names that match the member names for
 * serialization.
 */
using System.Runtime.Serialization;

namespace Shared.Storage.Users
{
	public enum ServerUserStatus
	{
        [EnumMember(Value = "Active")]
		Active = 0,
		[EnumMember(Value = "PendingActivation")]
		PendingActivation = 1,
		[EnumMember(Value = "PendingPasswordReset")]
		PendingPasswordReset = 2
	}
}
