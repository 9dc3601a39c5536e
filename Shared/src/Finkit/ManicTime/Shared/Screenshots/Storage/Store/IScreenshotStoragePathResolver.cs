namespace Finkit.ManicTime.Shared.Screenshots.Storage.Store
{
    /// <summary>
    /// Turns the storage folder a program is given into the path the storage works with.
    /// </summary>
    public interface IScreenshotStoragePathResolver
    {
        string ResolvePath(string path);
    }
}
