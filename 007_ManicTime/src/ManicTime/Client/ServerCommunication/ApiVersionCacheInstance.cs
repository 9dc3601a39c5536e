namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// One server's API version; null until a client sets it.
    /// </summary>
    public class ApiVersionCacheInstance
    {
        public string ApiVersion { get; set; }
    }
}
