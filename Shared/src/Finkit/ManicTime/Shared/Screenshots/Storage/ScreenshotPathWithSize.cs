namespace Finkit.ManicTime.Shared.Screenshots.Storage
{
    /// <summary>
    /// A stored screenshot file: its full path and its length in bytes.
    /// </summary>
    public class ScreenshotPathWithSize
    {
        public string Path { get; private set; }
        public long Size { get; private set; }

        public ScreenshotPathWithSize(string path, long size)
        {
            Path = path;
            Size = size;
        }
    }
}
