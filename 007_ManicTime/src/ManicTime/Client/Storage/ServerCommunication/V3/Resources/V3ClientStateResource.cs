using ManicTime.Client.ServerCommunication.V2.Resources;

namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    /// <summary>
    /// Client state in V3 form, built from the V2 shape.
    /// </summary>
    public class V3ClientStateResource
    {
        public V3StopwatchStateResource StopwatchState { get; set; }

        /// <summary>
        /// Throws if the V2 resource is null; a null stopwatch stays null.
        /// </summary>
        public static V3ClientStateResource CreateFromV2ClientState(ClientStateResource clientStateResource)
        {
            return new V3ClientStateResource
            {
                StopwatchState = V3StopwatchStateResource.CreateFromV2Stopwatch(clientStateResource.StopwatchState),
            };
        }
    }
}
