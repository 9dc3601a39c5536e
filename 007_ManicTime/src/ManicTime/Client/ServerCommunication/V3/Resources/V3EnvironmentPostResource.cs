/*
 * Carries a single environment id string in its ReplaceEnvironmentId property.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3EnvironmentPostResource
  {
    public string ReplaceEnvironmentId { get; set; }
  }
}
