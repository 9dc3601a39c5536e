using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Entities;
using ManicTime.Client.Screenshots.Storage;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;

namespace ManicTime.Client.Storage.Synchronization.Screenshots
{
    /// <summary>
    /// This device's screenshots in the screenshot storage: the capture days in the device's
    /// folder (its environment id) of a store without user folders. A screenshot's file name holds
    /// the local time it was taken on its day, the sequence the capture state counter gave it and
    /// its size, "HH-mm-ss_{sequence}_{width}x{height}.jpg"; other files are not sent.
    /// </summary>
    public class LocalScreenshotSynchronizationDatabase : ILocalScreenshotSynchronizationDatabase
    {
        /// <summary>
        /// For example, "14-05-09_123_1920x1080.jpg" gives time 14-05-09, sequence 123, width 1920
        /// and height 1080. Groups 1 to 4 are read in that order below.
        /// </summary>
        private static readonly Regex ScreenshotFileName = new Regex(@"^(\d\d-\d\d-\d\d)_(\d+)_(\d+)x(\d+)\.jpg$");

        private readonly IScreenshotStorageProvider _screenshotStorageProvider;
        private readonly ScreenshotCaptureStateDatabase _screenshotCaptureStateDatabase;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly GlobalAppSettings _appSettings;

        public LocalScreenshotSynchronizationDatabase(IScreenshotStorageProvider screenshotStorageProvider, ScreenshotCaptureStateDatabase screenshotCaptureStateDatabase, IDeviceInfoReader deviceInfoReader, GlobalAppSettings appSettings)
        {
            _screenshotStorageProvider = screenshotStorageProvider;
            _screenshotCaptureStateDatabase = screenshotCaptureStateDatabase;
            _deviceInfoReader = deviceInfoReader;
            _appSettings = appSettings;
        }

        /// <summary>
        /// The setting screenshots.deleteAfterSynchronization.
        /// </summary>
        public bool DeleteScreenshotsAfterSynchronization => _appSettings.GetSnapshot().Get<bool>("screenshots.deleteAfterSynchronization");

        /// <summary>
        /// The device's last sequence is the last one captured.
        /// </summary>
        public async Task<ScreenshotSynchronizationState> GetScreenshotStateAsync(bool isFirstSync, CancellationToken cancellationToken)
        {
            var environmentId = await GetEnvironmentIdAsync(cancellationToken).ConfigureAwait(false);
            var captureState = await _screenshotCaptureStateDatabase.GetSequenceAsync(null, environmentId, cancellationToken).ConfigureAwait(false);
            // Only the environment and its sequence are filled in. Without a capture state, the
            // sequence is null.
            return new ScreenshotSynchronizationState(true, false, null, null, null, null, null, new ScreenshotEnvironment { EnvironmentId = environmentId, Sequence = captureState?.Sequence });
        }

        /// <summary>
        /// The files of the screenshots captured after the given sequence, in sequence order.
        /// </summary>
        public async Task<string[]> GetScreenshotsAfterAsync(long? sequence, CancellationToken cancellationToken)
        {
            var environmentId = await GetEnvironmentIdAsync(cancellationToken).ConfigureAwait(false);
            var screenshots = new List<ScreenshotPathWithSize>();
            foreach (var directory in await _screenshotStorageProvider.GetCaptureLevelDirectoriesAsync(null, environmentId, cancellationToken).ConfigureAwait(false))
            {
                // Folders whose name does not parse as a capture date are skipped.
                if (DateTime.TryParseExact(Path.GetFileName(directory), CaptureDirectory.DirectoryFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    screenshots.AddRange(await _screenshotStorageProvider.GetScreenshotLevelFilesAsync(null, environmentId, date, cancellationToken).ConfigureAwait(false));
            }
            return screenshots
                .Select(s => (s.Path, Match: ScreenshotFileName.Match(Path.GetFileName(s.Path))))
                .Where(s => s.Match.Success && long.Parse(s.Match.Groups[2].Value) > (sequence ?? 0))
                .OrderBy(s => long.Parse(s.Match.Groups[2].Value))
                .Select(s => s.Path)
                .ToArray();
        }

        public async Task<ScreenshotResource> ReadScreenshotAsync(string path, CancellationToken cancellationToken)
        {
            var match = ScreenshotFileName.Match(Path.GetFileName(path));
            // The path must be one of those listed above. The time joins the day folder's name
            // with the file's HH-mm-ss and is taken as local time.
            var time = DateTime.ParseExact(Path.GetFileName(Path.GetDirectoryName(path)) + " " + match.Groups[1].Value, CaptureDirectory.DirectoryFormat + " HH-mm-ss", CultureInfo.InvariantCulture);
            using (var stream = await _screenshotStorageProvider.OpenDownloadScreenshotStreamAsync(path, cancellationToken).ConfigureAwait(false))
            using (var image = new MemoryStream())
            {
                // The whole image is buffered in memory before the resource is built.
                await stream.CopyToAsync(image, cancellationToken).ConfigureAwait(false);
                return ScreenshotResource.Create(new DateTimeOffset(time), "jpeg", image.ToArray(), int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value), long.Parse(match.Groups[2].Value), null);
            }
        }

        public Task DeleteScreenshotAsync(string path, CancellationToken cancellationToken)
        {
            return _screenshotStorageProvider.DeleteScreenshotAsync(path, cancellationToken);
        }

        private async Task<string> GetEnvironmentIdAsync(CancellationToken cancellationToken)
        {
            return (await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
        }
    }
}
