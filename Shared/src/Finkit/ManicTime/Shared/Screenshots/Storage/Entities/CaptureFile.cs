namespace Finkit.ManicTime.Shared.Screenshots.Storage.Entities
{
    /// <summary>
    /// A screenshot and its thumbnail; screenshot files are the .jpg files of a capture day
    /// folder.
    /// </summary>
    public class CaptureFile
    {
        public const string FileFilterFormat = "*.jpg";

        public string CaptureFilePath { get; private set; }
        public string ThumbnailFilePath { get; private set; }

        public CaptureFile(string captureFilePath, string thumbnailFilePath)
        {
            CaptureFilePath = captureFilePath;
            ThumbnailFilePath = thumbnailFilePath;
        }
    }
}
