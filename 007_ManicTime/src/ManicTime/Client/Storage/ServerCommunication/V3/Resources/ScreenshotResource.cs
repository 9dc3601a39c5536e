using System;

namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    /// <summary>
    /// One screenshot to upload, with the image bytes and their size.
    /// </summary>
    public class ScreenshotResource
    {
        public DateTimeOffset Time { get; set; }

        public string Format { get; set; }

        public byte[] Image { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Order of this screenshot within the device's environment, the value that
        /// ScreenshotEnvironment.Sequence tracks.
        /// </summary>
        public long Sequence { get; set; }

        public bool? ApplicationChanged { get; set; }

        public static ScreenshotResource Create(DateTimeOffset time, string format, byte[] image, int width, int height, long sequence, bool? applicationChanged)
        {
            return new ScreenshotResource
            {
                Time = time,
                Format = format,
                Image = image,
                Width = width,
                Height = height,
                Sequence = sequence,
                ApplicationChanged = applicationChanged,
            };
        }
    }
}
