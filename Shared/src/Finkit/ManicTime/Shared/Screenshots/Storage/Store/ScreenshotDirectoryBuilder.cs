using System;
using System.Globalization;
using System.IO;
using Finkit.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Finkit.ManicTime.Shared.Screenshots.Storage.Store
{
    /// <summary>
    /// The storage's folders: root/user id/storage id/capture day (yyyy-MM-dd), without the user
    /// level in a single-user store. ScreenshotStorageEntityParser reads paths the same way.
    /// </summary>
    public class ScreenshotDirectoryBuilder
    {
        private readonly ScreenshotStore _screenshotStore;
        private readonly IScreenshotStoragePathResolver _pathResolver;

        public ScreenshotDirectoryBuilder(ScreenshotStore screenshotStore, IScreenshotStoragePathResolver pathResolver)
        {
            _screenshotStore = screenshotStore;
            _pathResolver = pathResolver;
        }

        public string BuildRootDirectory()
        {
            // Every level is built from this root, which is resolved again on each call.
            return _pathResolver.ResolvePath(_screenshotStore.Directory);
        }

        public string BuildUserLevelDirectory(int? userId)
        {
            var rootDirectory = BuildRootDirectory();
            // Invariant culture writes the id as plain digits: 42 becomes "42". A single-user
            // store ignores userId.
            return _screenshotStore.MultipleUserStorage ? Path.Combine(rootDirectory, Convert.ToString(userId, CultureInfo.InvariantCulture)) : rootDirectory;
        }

        public DeviceDirectory BuildDeviceLevelDirectory(int? userId, string storageId)
        {
            // storageId becomes the folder name as given.
            return new DeviceDirectory(Path.Combine(BuildUserLevelDirectory(userId), storageId));
        }

        public CaptureDirectory BuildCaptureLevelDirectory(int? userId, string storageId, DateTime date)
        {
            // Invariant culture keeps the yyyy-MM-dd name the same under any user culture; the
            // time of day is dropped.
            var dayName = date.ToString(CaptureDirectory.DirectoryFormat, CultureInfo.InvariantCulture);
            return new CaptureDirectory(Path.Combine(BuildDeviceLevelDirectory(userId, storageId).Directory, dayName));
        }
    }
}
