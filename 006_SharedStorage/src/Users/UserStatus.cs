namespace Shared.Storage.Users
{
	/// <summary>
	/// Stored as a number in ServerUser.ActiveStatus.
	/// </summary>
	public enum UserStatus
	{
		Active = 0,
		PendingDeletion = 1
	}
}
