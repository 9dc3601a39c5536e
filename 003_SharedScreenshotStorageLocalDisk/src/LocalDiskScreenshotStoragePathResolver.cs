/*
 * Turns a configured storage path into an absolute one; relative paths resolve against the
 * process's current directory. Null or empty input is returned unchanged.
 */
using System.IO;
using Finkit.ManicTime.Shared.Screenshots.Storage.Store;

namespace Shared.ScreenshotStorage.LocalDisk
{
    public class LocalDiskScreenshotStoragePathResolver : IScreenshotStoragePathResolver
    {
        public string ResolvePath(string path) => GetAbsoluteDirectoryPath(path);

        private static string GetAbsoluteDirectoryPath(string directoryPath)
        {
            if (!string.IsNullOrEmpty(directoryPath))
            {
                return Path.GetFullPath(directoryPath);
            }
            return directoryPath;
        }
    }
}
