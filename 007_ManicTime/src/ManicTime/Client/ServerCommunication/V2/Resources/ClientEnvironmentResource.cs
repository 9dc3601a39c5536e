namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  /// <summary>
  /// The device that publishes its client state.
  /// </summary>
  public class ClientEnvironmentResource
  {
    public string EnvironmentId { get; set; }
    public string DeviceName { get; set; }
  }
}
