/*
 * Identifies a user by integer id, login name and display name.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2UserResource
  {
    public int UserId { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
  }
}
