namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    /// <summary>
    /// Token response; Error is set when the request failed.
    /// </summary>
    public class V3RopcgResponseResource
    {
        public string Token { get; set; }

        public string Error { get; set; }
    }
}
