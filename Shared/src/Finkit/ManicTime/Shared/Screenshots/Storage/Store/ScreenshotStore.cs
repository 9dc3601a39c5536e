namespace Finkit.ManicTime.Shared.Screenshots.Storage.Store
{
    /// <summary>
    /// Where a program keeps its screenshots: the root folder, and whether it holds a folder
    /// per user (root/user/device/day) or one user's devices (root/device/day).
    /// </summary>
    public class ScreenshotStore
    {
        public string Directory { get; private set; }
        public bool MultipleUserStorage { get; private set; }

        public ScreenshotStore(string directory, bool multipleUserStorage)
        {
            Directory = directory;
            MultipleUserStorage = multipleUserStorage;
        }
    }
}
