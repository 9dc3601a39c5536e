using System;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;

namespace ManicTime.Client.Storage.Synchronization.Screenshots
{
    /// <summary>
    /// Server screenshot settings for this device; a null Environment means the server has no
    /// environment entry for this device.
    /// </summary>
    public class ScreenshotSynchronizationState
    {
        public bool Enabled { get; set; }

        public bool Blur { get; set; }

        public long? MaxEnvironmentDirSize { get; set; }

        public int? KeepDays { get; set; }

        public int? MaxScreenshotSize { get; set; }

        public int? Quality { get; set; }

        public int? MinInterval { get; set; }

        public ScreenshotEnvironment Environment { get; set; }

        /// <summary>
        /// Null when there is no environment or the environment has no sequence yet.
        /// </summary>
        public long? LastSequence => Environment?.Sequence;

        public ScreenshotSynchronizationState(bool enabled, bool blur, long? maxEnvironmentDirSize, int? keepDays, int? maxScreenshotSize, int? quality, int? minInterval, ScreenshotEnvironment environment)
        {
            Enabled = enabled;
            Blur = blur;
            MaxEnvironmentDirSize = maxEnvironmentDirSize;
            KeepDays = keepDays;
            MaxScreenshotSize = maxScreenshotSize;
            Quality = quality;
            MinInterval = minInterval;
            Environment = environment;
        }
    }
}
