/*
 * Obtains Zoom OAuth tokens and stores them, along with the signed-in user's data, in a shared
 * credentials object. The interactive path opens the authorization page in the browser, waits for
 * a code from a local listener, and exchanges that code for tokens using Basic client credentials.
 * It then fetches the user with the new access token sent as Bearer. The refresh path skips the
 * browser and exchanges the stored refresh token instead. Both paths end by updating the same
 * credentials object.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ClientPlugins.Timelines.Zoom.Models;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.HttpRequestSending;
using Newtonsoft.Json;
using System.Text;

namespace ClientPlugins.Timelines.Zoom.Authentication
{
    public class ZoomAuthentication
    {
        private readonly HttpRequestSenderCache httpRequestSenderCache;
        private readonly ZoomCredentials globalCredentials;

        public ZoomAuthentication(HttpRequestSenderCache httpRequestSenderCache, ZoomCredentials globalCredentials)
        {
            this.httpRequestSenderCache = httpRequestSenderCache;
            this.globalCredentials = globalCredentials;
        }

        public async Task GetTokenFromCodeAsync()
        {
            string code = await GetCodeAsync().ConfigureAwait(false);
           
            string base64Credentials = GenerateBase64Credentials();
            string tokenResponse = await ExecuteWebRequestAsync(HttpMethod.Post,
                $"{ZoomConstants.ZoomGetTokenUrl}{code}&redirect_uri={ZoomConstants.ZoomRedirectUri}", base64Credentials)
                .ConfigureAwait(false);
           
            ZoomCredentialsDto credentials = JsonConvert.DeserializeObject<ZoomCredentialsDto>(tokenResponse, JsonSettings.Default);
            ZoomUserDto user = await GetUserAsync(credentials.access_token).ConfigureAwait(false);
            // Validity is one hour from when both requests have finished, computed locally rather
            // than taken from the token response.
            var validUntilUtc = DateTime.UtcNow.AddHours(1.0);
            
            // Reached only if the token request, the user request and both deserializations
            // succeed; otherwise the stored credentials are left unchanged.
            globalCredentials.UpdateFromDto(credentials, validUntilUtc, user);
        }

        private string GenerateBase64Credentials()
        {
            // For example, client id "abc" and secret "xyz" become "abc:xyz", which encodes to
            // "YWJjOnh5eg==".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ZoomConstants.ZoomClientId}:{ZoomConstants.ZoomClientSecret}"));
        }

        void OpenBrowserUrl()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.AppStarting;
                ProcessLauncher.Open(ZoomConstants.ZoomAuthenticateUrl);
            }
            catch (Exception ex)
            {
                // Launch errors are logged and not rethrown, so GetCodeAsync still goes on to
                // listen for a code.
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Resetting the cursor in finally keeps it from staying in the busy state when the
                // launch throws.
                Mouse.OverrideCursor = null;
            }
        }

        public async Task GetTokenFromRefreshTokenAsync()
        {
            string base64Credentials = GenerateBase64Credentials();

            string tokenResponse = await ExecuteWebRequestAsync(HttpMethod.Post,
                $"{ZoomConstants.ZoomRefreshTokenUrl}{globalCredentials.RefreshToken}", base64Credentials).ConfigureAwait(false);

            ZoomCredentialsDto credentials = JsonConvert.DeserializeObject<ZoomCredentialsDto>(tokenResponse, JsonSettings.Default);
            ZoomUserDto user = await GetUserAsync(credentials.access_token).ConfigureAwait(false);
            var validUntilUtc = DateTime.UtcNow.AddHours(1.0);
            
            globalCredentials.UpdateFromDto(credentials, validUntilUtc, user);
        }

        async Task<ZoomUserDto> GetUserAsync(string accessToken)
        {
            string response = await ExecuteWebRequestAsync(HttpMethod.Get, ZoomConstants.ZoomGetUserDataUrl, authorizationBearer: accessToken).ConfigureAwait(false);
            
            return JsonConvert.DeserializeObject<ZoomUserDto>(response, JsonSettings.Default);
        }
        
        async Task<string> ExecuteWebRequestAsync(HttpMethod method, string url, string authorizationBasic = null, string authorizationBearer = null)
        {
            HttpResponseMessage responseMessage;                

            HttpRequestMessage request = new HttpRequestMessage(method, url);
            // Basic is chosen whenever authorizationBasic is non-null; otherwise Bearer is sent
            // with whatever token was passed, even null.
            request.Headers.Authorization = authorizationBasic != null ? new AuthenticationHeaderValue(ZoomConstants.Basic, authorizationBasic) : new AuthenticationHeaderValue(ZoomConstants.Bearer, authorizationBearer);
            IHttpRequestSender httpRequestSender = this.httpRequestSenderCache.Get(null);
            
            using (httpRequestSender)
            {
                // The sender is disposed right after the send, and the body is read afterwards
                // from the returned message.
                responseMessage = await httpRequestSender.SendAsync(request).ConfigureAwait(false);
            }

            // The body is read before the status check so that an error body is carried in the
            // exception.
            string content = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            
            if (!responseMessage.IsSuccessStatusCode)
            {
                throw new ZoomApiException(responseMessage.StatusCode, content);
            }

            return content;
        }

        async Task<string> GetCodeAsync()
        {
            // Invoke runs synchronously on the UI thread, where the mouse cursor is set; the
            // listener is created only after the browser launch returns.
            Application.Current.Dispatcher.Invoke(new Action(OpenBrowserUrl));
            
            return await new ZoomCodeListener().ListenForCode().ConfigureAwait(false);
        }
    }
}
