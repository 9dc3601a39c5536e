using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Screenshots.Storage.Observer;

namespace Finkit.ManicTime.Shared.Screenshots.Storage
{
    /// <summary>
    /// A place where screenshots are kept: root, user, device and capture-day folders holding
    /// the screenshot files, and a watcher that reports their changes.
    /// </summary>
    public interface IScreenshotStorageProvider
    {
        /// <summary>
        /// A null userId is accepted here; the directory builder drops the user level in a
        /// single-user store.
        /// </summary>
        Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string storageId, DateTime date, CancellationToken cancellationToken);
        Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string storageId, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the other calls, this needs a definite user id.
        /// </summary>
        Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken);
        Task<string[]> GetUserLevelDirectoriesAsync(CancellationToken cancellationToken);
        Task<ScreenshotPathWithSize> GetScreenshotAsync(string filePath, CancellationToken cancellationToken);
        Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken);
        Task<Stream> OpenSaveScreenshotStreamAsync(string filePath, CancellationToken cancellationToken);
        Task<bool> DeleteCaptureLevelDirectoryAsync(int? userId, string storageId, DateTime date, bool assumeEmpty, CancellationToken cancellationToken);
        Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string storageId, CancellationToken cancellationToken);
        Task<bool> DeleteUserLevelDirectoryAsync(int? userId, CancellationToken cancellationToken);
        Task<ScreenshotPathWithSize> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken);
        /// <summary>
        /// customDirectory overrides the store's configured directory, when given.
        /// </summary>
        Task EstablishStorageEnvironmentAsync(string customDirectory, CancellationToken cancellationToken);
        IObservable<ScreenshotStorageEntityChanged> ObserveScreenshotStorageEntityChanges();
        /// <summary>
        /// Changes reach subscribers of ObserveScreenshotStorageEntityChanges only between Start
        /// and Stop.
        /// </summary>
        void StartObservingScreenshotStorageEntityChanges(string directory);
        void StopObservingScreenshotStorageEntityChanges();
    }
}
