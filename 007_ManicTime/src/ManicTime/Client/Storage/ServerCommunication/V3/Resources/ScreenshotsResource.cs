using ManicTime.Client.ServerCommunication.V3.Resources;

namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    /// <summary>
    /// Server screenshot settings for all environments; the client picks its own by environment id.
    /// </summary>
    public class ScreenshotsResource
    {
        public bool Enabled { get; set; }

        public bool Blur { get; set; }

        /// <summary>
        /// Int here, widened to long in the synchronization state.
        /// </summary>
        public int? MaxEnvironmentDirSize { get; set; }

        public int? KeepDays { get; set; }

        public int? MaxScreenshotSize { get; set; }

        public int? Quality { get; set; }

        public int? MinInterval { get; set; }

        public Link[] Links { get; set; }

        public ScreenshotEnvironment[] Environments { get; set; }
    }
}
