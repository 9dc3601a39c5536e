/*
 * Carries the display name that an IUserSource reports for a user.
 */
namespace Shared.Storage.Users
{
	public class UserDetails
	{
		public string Name { get; private set; }
		public UserDetails(string name)
		{
			Name = name;
		}
	}
}
