namespace ClientPlugins.Timelines.Zoom
{
    public static class Constants
    {
        /// <summary>
        /// How often a new Zoom timeline is read again, in seconds.
        /// </summary>
        public const int PluginDefaultUpdateIntervalSec = 300;
    }
}
