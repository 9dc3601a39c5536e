namespace Shared.Storage.Teams
{
	/// <summary>
	/// A user in a team; a null DeviceName means all of the user's devices.
	/// </summary>
	public class TeamMember
	{
		public int UserId { get; set; }

		public string DeviceName { get; set; }

		public bool Includes(int userId, string deviceName)
		{
			return UserId == userId && (DeviceName == null || string.Equals(DeviceName, deviceName, System.StringComparison.OrdinalIgnoreCase));
		}
	}
}
