/*
 * Local-disk implementation of the screenshot storage provider. _screenshotDirectoryBuilder maps
 * user, storage id and date to directories, and LocalDiskScreenshotStorageHelper does the disk
 * work. Every async method does its work synchronously and returns an already completed task.
 * Change observation is passed to one LocalDiskScreenshotFileWatcher, whose size callback points
 * back into this class.
 */
using System;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Observer;
using Finkit.ManicTime.Shared.Screenshots.Storage.Store;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Shared.ScreenshotStorage.LocalDisk
{
    public class LocalDiskScreenshotStorageProvider : IScreenshotStorageProvider
    {
        private readonly ScreenshotDirectoryBuilder _screenshotDirectoryBuilder;
        private readonly LocalDiskScreenshotFileWatcher _localFileWatcher;

        public LocalDiskScreenshotStorageProvider(ScreenshotStore screenshotStore, ScreenshotDirectoryBuilder screenshotDirectoryBuilder, ILoggerFactory loggerFactory)
        {
            _screenshotDirectoryBuilder = screenshotDirectoryBuilder;
            // The watcher reads sizes through GetScreenshotSizeOrZero, so watcher events and
            // GetScreenshotAsync report sizes the same way.
            _localFileWatcher = new LocalDiskScreenshotFileWatcher(screenshotStore.MultipleUserStorage, GetScreenshotSizeOrZero, loggerFactory.CreateLogger(typeof(LocalDiskScreenshotFileWatcher)));
        }

        public Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string storageId, DateTime date, CancellationToken cancellationToken)
        {
            var captureDirectoryPath = _screenshotDirectoryBuilder.BuildCaptureLevelDirectory(userId, storageId, date);
            var screenshotsWithSize = LocalDiskScreenshotStorageHelper.EnumerateScreenshots(captureDirectoryPath.Path);
            // ToArray runs the lazy listing now, so disk errors surface inside this call and not
            // later in the caller.
            return Task.FromResult(screenshotsWithSize.ToArray());
        }

        public Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string storageId, CancellationToken cancellationToken)
        {
            var deviceLevelDirectoryPath = _screenshotDirectoryBuilder.BuildDeviceLevelDirectory(userId, storageId);
            var captureDirectories = LocalDiskScreenshotStorageHelper.EnumerateCaptureLevelDirectories(deviceLevelDirectoryPath.Directory);
            return Task.FromResult(captureDirectories.ToArray());
        }

        public Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken)
        {
            var userDirectoryPath = _screenshotDirectoryBuilder.BuildUserLevelDirectory(userId);
            var deviceDirectories = LocalDiskScreenshotStorageHelper.EnumerateDeviceLevelDirectories(userDirectoryPath);
            return Task.FromResult(deviceDirectories.ToArray());
        }

        public Task<string[]> GetUserLevelDirectoriesAsync(CancellationToken cancellationToken)
        {
            var rootDirectoryPath = _screenshotDirectoryBuilder.BuildRootDirectory();
            var userDirectories = LocalDiskScreenshotStorageHelper.EnumerateUserLevelDirectories(rootDirectoryPath);
            return Task.FromResult(userDirectories.ToArray());
        }

        public Task<ScreenshotPathWithSize> GetScreenshotAsync(string filePath, CancellationToken cancellationToken)
        {
            var screenshot = LocalDiskScreenshotStorageHelper.GetScreenshot(filePath);
            return Task.FromResult(screenshot);
        }

        public Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken)
        {
            var fileInfo = new FileInfo(filePath);
            // The caller owns the returned stream and must dispose it. OpenRead throws if the file
            // is missing.
            return Task.FromResult((Stream) fileInfo.OpenRead());
        }

        public Task<bool> DeleteCaptureLevelDirectoryAsync(int? userId, string storageId, DateTime date, bool assumeEmpty, CancellationToken cancellationToken)
        {
            var captureDirectoryPath = _screenshotDirectoryBuilder.BuildCaptureLevelDirectory(userId, storageId, date);
            // When assumeEmpty is true, contents are not deleted, so a capture directory that
            // still holds files is kept and false is returned.
            var directoryIsDeleted = LocalDiskScreenshotStorageHelper.DeleteDirectory(captureDirectoryPath.Path, !assumeEmpty);
            return Task.FromResult(directoryIsDeleted);
        }

        public Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string storageId, CancellationToken cancellationToken)
        {
            var deviceDirectoryInfo = _screenshotDirectoryBuilder.BuildDeviceLevelDirectory(userId, storageId);
            var directoryIsDeleted = LocalDiskScreenshotStorageHelper.DeleteDirectory(deviceDirectoryInfo.Directory, includeContents: true);
            return Task.FromResult(directoryIsDeleted);
        }

        public Task<bool> DeleteUserLevelDirectoryAsync(int? userId, CancellationToken cancellationToken)
        {
            var userDirectory = _screenshotDirectoryBuilder.BuildUserLevelDirectory(userId);
            var directoryIsDeleted = LocalDiskScreenshotStorageHelper.DeleteDirectory(userDirectory, includeContents: true);
            return Task.FromResult(directoryIsDeleted);
        }

        public Task<ScreenshotPathWithSize> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken)
        {
            var deletedScreenshotWithSize = LocalDiskScreenshotStorageHelper.DeleteFile(filePath, withRetry: true);
            return Task.FromResult(deletedScreenshotWithSize);
        }

        public Task EstablishStorageEnvironmentAsync(string customDirectory, CancellationToken cancellationToken)
        {
            // A custom directory, when given, replaces the built root.
            var rootDirectory = customDirectory ?? _screenshotDirectoryBuilder.BuildRootDirectory();
            // Also probes that the root is writable, so an unusable location throws from here.
            LocalDiskScreenshotStorageHelper.CreateDirectory(rootDirectory);
            return Task.FromResult(true);
        }

        public IObservable<ScreenshotStorageEntityChanged> ObserveScreenshotStorageEntityChanges()
        {
            return _localFileWatcher.Observe();
        }

        public void StartObservingScreenshotStorageEntityChanges(string directory)
        {
            // Re-targets the watcher; existing subscribers to
            // ObserveScreenshotStorageEntityChanges keep receiving events.
            _localFileWatcher.SetObservationDirectory(directory);
        }

        public void StopObservingScreenshotStorageEntityChanges()
        {
            // Stops events without completing the stream, so observation can be restarted later.
            _localFileWatcher.Disable();
        }

        public Task<Stream> OpenSaveScreenshotStreamAsync(string filePath, CancellationToken cancellationToken)
        {
            // Creates and probes missing parent directories before the file is opened.
            LocalDiskScreenshotStorageHelper.EnsureDirectoryExists(Path.GetDirectoryName(filePath));
            // FileMode.Create overwrites any existing file. The caller owns and disposes the
            // stream.
            var fileStream = File.Open(filePath, FileMode.Create);
            return Task.FromResult((Stream)fileStream);
        }

        private long GetScreenshotSizeOrZero(string filePath)
        {
            // GetScreenshotAsync returns a completed task, so Result does not block here.
            var screenshotWithSize = GetScreenshotAsync(filePath, CancellationToken.None).Result;
            // A missing or unreadable file gives 0.
            return screenshotWithSize?.Size ?? 0;
        }
    }
}
