namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    /// <summary>
    /// One device's screenshot position on the server; a null Sequence means nothing has been
    /// uploaded yet.
    /// </summary>
    public class ScreenshotEnvironment
    {
        public string EnvironmentId { get; set; }

        public long? Sequence { get; set; }
    }
}
