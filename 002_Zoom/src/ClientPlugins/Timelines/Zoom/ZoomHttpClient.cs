using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.Zoom.Authentication;
using ManicTime.Client.HttpRequestSending;
#if PRERELEASE
using Finkit.ManicTime.Plugins.Unstable.Timelines;
using Finkit.ManicTime.Plugins.Unstable.Timelines.Messaging;
#else
using Finkit.ManicTime.Client.Timelines.Messaging;
#endif

namespace ClientPlugins.Timelines.Zoom
{
    public class ZoomHttpClient
    {
        private readonly ZoomCredentials _globalCredentials;
        private readonly HttpRequestSenderCache _httpRequestSenderCache;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly ZoomAuthentication _authentication;

        public ZoomHttpClient(ZoomCredentials globalCredentials,
                              HttpRequestSenderCache httpRequestSenderCache,
                              ZoomAuthentication authentication,
                              TimelinesMessageClient timelinesMessageClient)
        {
            _globalCredentials = globalCredentials;
            _httpRequestSenderCache = httpRequestSenderCache;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<string> DoGetScheduledMeetingsAsync(ZoomTimeline timeline, int page)
        {
            return await DoRequestAsync(HttpMethod.Get, $"users/me/meetings?type=scheduled&page_number={page}", timeline: timeline)
                .ConfigureAwait(false);
        }

        public async Task<string> DoGetUpcomingMeetingsAsync(ZoomTimeline timeline, int page)
        {
            return await DoRequestAsync(HttpMethod.Get, $"users/me/meetings?type=upcoming_meetings&page_number={page}", timeline: timeline)
                .ConfigureAwait(false);
        }

        public async Task<string> DoGetLiveMeetingsAsync(ZoomTimeline timeline, int page)
        {
            return await DoRequestAsync(HttpMethod.Get, $"users/me/meetings?type=live&page_number={page}", timeline: timeline)
                .ConfigureAwait(false);
        }


        private async Task<string> DoRequestAsync(HttpMethod method, string path, HttpContent? httpContent = null, ZoomTimeline? timeline = null)
        {
            var request = new HttpRequestMessage(method, $"https://api.zoom.us/v2/" + path);

            await CheckReadyForRequestAsync(timeline).ConfigureAwait(false);

            request.Headers.Authorization = new AuthenticationHeaderValue(ZoomConstants.Bearer, _globalCredentials.AccessToken);
            if (httpContent != null)
            {
                request.Content = httpContent;
            }

            HttpResponseMessage response;
            using (var requestSender = _httpRequestSenderCache.Get(null))
            {
                response = await requestSender.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
            }

            var responseBodyString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new ZoomApiException(response.StatusCode, responseBodyString);
            }

            return responseBodyString;
        }

        private async Task CheckReadyForRequestAsync(ZoomTimeline? timeline)
        {
            var timeBeforeRefreshNeeded = TimeSpan.FromMinutes(5);
            if (_globalCredentials.ValidUntilUtc < DateTime.UtcNow.Add(timeBeforeRefreshNeeded))
            {
                if (_globalCredentials.RefreshToken == null)
                {
                    await _authentication.GetTokenFromCodeAsync().ConfigureAwait(false);
                }
                else
                {
                    await _authentication.GetTokenFromRefreshTokenAsync().ConfigureAwait(false);
                }

                if (timeline != null)
                {
                    SaveTokenToTimeline(timeline);
                }
            }
        }

        private void SaveTokenToTimeline(ZoomTimeline timeline)
        {
            timeline.AccessToken = _globalCredentials.AccessToken;
            timeline.ValidUntilUtc = _globalCredentials.ValidUntilUtc.ToString(CultureInfo.InvariantCulture);
            timeline.RefreshToken = _globalCredentials.RefreshToken;
            var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = savedTimeline.Timestamp;
        }
    }
}
