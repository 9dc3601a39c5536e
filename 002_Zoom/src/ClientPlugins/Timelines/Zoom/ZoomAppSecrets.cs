namespace ClientPlugins.Timelines.Zoom
{
    /// <summary>
    /// The client id and secret of the Zoom app the plug-in signs in as. They are not known here:
    /// fill them with a registered Zoom app's for a real sign-in.
    /// </summary>
    public static class ZoomAppSecrets
    {
        public const string ClientId = "";
        public const string ClientSecret = "";
    }
}
