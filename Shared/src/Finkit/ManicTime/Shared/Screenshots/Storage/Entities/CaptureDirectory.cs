namespace Finkit.ManicTime.Shared.Screenshots.Storage.Entities
{
    /// <summary>
    /// The folder of one capture day, named by its date (2024-05-01).
    /// </summary>
    public class CaptureDirectory
    {
        public const string DirectoryFormat = "yyyy-MM-dd";
        public const string DirectoryFilterFormat = "????-??-??";

        public string Path { get; private set; }

        public CaptureDirectory(string path)
        {
            Path = path;
        }
    }
}
