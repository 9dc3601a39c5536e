using System;
using System.Globalization;
using System.IO;
using System.IO.Enumeration;
using Finkit.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Finkit.ManicTime.Shared.Screenshots.Storage.Observer
{
    public static class ScreenshotStorageEntityParser
    {
        /// <summary>
        /// Reads a path under the storage root as ScreenshotDirectoryBuilder lays it out
        /// (user id/storage id/day/file, without the user in a single-user store); anything
        /// else, such as a folder, another file or a path outside the root, is no screenshot.
        /// The size is read only for a screenshot.
        /// </summary>
        public static bool TryParseAsScreenshotStorageEntity(string rootDirectory, string path, Func<long?> getSize, bool isMultipleUserStorage, out ScreenshotStorageEntity entity)
        {
            entity = null;
            var relativePath = Path.GetRelativePath(rootDirectory, path);
            if (Path.IsPathRooted(relativePath) || relativePath.StartsWith("..", StringComparison.Ordinal)) return false;
            var names = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var deviceLevel = isMultipleUserStorage ? 1 : 0;
            if (names.Length != deviceLevel + 3) return false;

            int? userId = null;
            if (isMultipleUserStorage)
            {
                if (!int.TryParse(names[0], NumberStyles.None, CultureInfo.InvariantCulture, out int id)) return false;
                userId = id;
            }
            if (!DateTime.TryParseExact(names[deviceLevel + 1], CaptureDirectory.DirectoryFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) return false;
            if (!FileSystemName.MatchesSimpleExpression(CaptureFile.FileFilterFormat, names[deviceLevel + 2])) return false;

            entity = new ScreenshotStorageEntity(userId, names[deviceLevel], date, path, getSize());
            return true;
        }
    }
}
