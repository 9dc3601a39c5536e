/*
 * Request body that pairs the client environment with the current stopwatch state; ServerApiV2
 * sends it with PUT.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class ClientStateResource
  {
    public ClientEnvironmentResource ClientEnvironment { get; set; }
    public StopwatchStateResource StopwatchState { get; set; }
  }
}
