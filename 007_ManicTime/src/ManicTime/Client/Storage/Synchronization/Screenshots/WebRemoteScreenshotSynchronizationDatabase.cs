using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Http;
using Finkit.ManicTime.Shared.Profiling;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;

namespace ManicTime.Client.Storage.Synchronization.Screenshots
{
    /// <summary>
    /// Reads the screenshot settings for this device from the server and uploads screenshots; each
    /// call creates and disposes its own HTTP client.
    /// </summary>
    public class WebRemoteScreenshotSynchronizationDatabase
        : IRemoteScreenshotSynchronizationDatabase
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly string _serverUrl;
        private readonly IServerHttpCredentials _credentials;
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public WebRemoteScreenshotSynchronizationDatabase(
            ServerHttpClientFactory serverHttpClientFactory,
            string serverUrl,
            IServerHttpCredentials credentials,
            KeyValuePair<string, string>[] defaultRequestHeaders,
            IDeviceInfoReader deviceInfoReader
        )
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverUrl = serverUrl;
            _credentials = credentials;
            _defaultRequestHeaders = defaultRequestHeaders;
            _deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// Returns null when the server sends no screenshots resource. On a first sync a missing
        /// environment is asked for once more after 10 seconds; after that the state is returned
        /// even without an environment.
        /// </summary>
        public async Task<ScreenshotSynchronizationState> GetScreenshotStateAsync(bool isFirstSync, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteScreenshotSynchronizationDatabase.GetScreenshotState"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // Only a first sync gets a retry; a null delay means the first answer is
                    // final.
                    TimeSpan? delayRetry = isFirstSync? TimeSpan.FromSeconds(10) : (TimeSpan?)null;
                    while (true)
                    {
                        var resource = await httpClient.GetScreenshotsAsync(cancellationToken).ConfigureAwait(false);
                        if (resource.Resource == null)
                        {
                            return null;
                        }

                        var screenshotSynchronizationState = await CreateScreenshotSynchronizationStateAsync(resource.Resource, resource.ServerVersion, cancellationToken).ConfigureAwait(false);
                        if (screenshotSynchronizationState.Environment != null || delayRetry == null)
                        {
                            return screenshotSynchronizationState;
                        }
                        await Task.Delay((int)delayRetry.Value.TotalMilliseconds, cancellationToken).ConfigureAwait(false);
                        // Clearing the delay caps the loop at two requests.
                        delayRetry = null;
                    }
                }
            }
        }

        /// <summary>
        /// Uploads one screenshot under this device's environment id.
        /// </summary>
        public async Task SendScreenshotAsync(ScreenshotResource screenshot, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteScreenshotSynchronizationDatabase.SendScreenshot"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // Device info is read with no cancellation, so only the upload itself can be
                    // cancelled.
                    var localDeviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).ConfigureAwait(false);
                    await httpClient.SendScreenshotAsync(localDeviceInfo.EnvironmentId, screenshot, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task<ScreenshotSynchronizationState> CreateScreenshotSynchronizationStateAsync(ScreenshotsResource screenshotsResource, Version serverVersion, CancellationToken cancellationToken)
        {
            var deviceEnvironment = await GetDeviceEnvironmentAsync(screenshotsResource.Environments, serverVersion, cancellationToken)
                .ConfigureAwait(false);

            var screenshotSynchronizationState = new ScreenshotSynchronizationState(
                screenshotsResource.Enabled,
                screenshotsResource.Blur,
                screenshotsResource.MaxEnvironmentDirSize == null ? (long?)null : screenshotsResource.MaxEnvironmentDirSize.Value,
                screenshotsResource.KeepDays,
                screenshotsResource.MaxScreenshotSize,
                screenshotsResource.Quality,
                screenshotsResource.MinInterval,
                deviceEnvironment
            );
            return screenshotSynchronizationState;
        }

        /// <summary>
        /// Finds this device's environment by id. If none is found, servers with the timeline
        /// requirement feature give null; older servers get a new environment with no sequence.
        /// </summary>
        private async Task<ScreenshotEnvironment> GetDeviceEnvironmentAsync(ScreenshotEnvironment[] environments, Version serverVersion, CancellationToken cancellationToken)
        {
            var localDeviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);

            var matchingEnvironment = environments?.FirstOrDefault(e => e.EnvironmentId == localDeviceInfo.EnvironmentId);
            if (matchingEnvironment == null)
            {
                // With a null environment the caller treats the state as not ready, which is what
                // triggers the first-sync retry.
                var defaultEmptyEnvironment = ServerFeatures.SupportsFeature(ServerFeatures.ScreenshotRequireTimeline, serverVersion)
                    ? null
                    : new ScreenshotEnvironment
                    {
                        EnvironmentId = localDeviceInfo.EnvironmentId,
                        Sequence = null
                    };

                matchingEnvironment = defaultEmptyEnvironment;
            }

            return matchingEnvironment;
        }
    }
}
