using System;

namespace ClientPlugins.Timelines.Zoom
{
    /// <summary>
    /// Zoom's OAuth and API addresses. The sign-in answers on the local listener (ZoomCodeListener);
    /// the token addresses end where the code or the refresh token is appended.
    /// </summary>
    public static class ZoomConstants
    {
        public static readonly Guid Guid = new Guid("6f0a5b8e-3c1d-4e27-9b52-7d8c1e4a2f90");
        public const string DefaultTitle = "Zoom";

        public const string ZoomClientId = ZoomAppSecrets.ClientId;
        public const string ZoomClientSecret = ZoomAppSecrets.ClientSecret;
        public const string ZoomRedirectUri = "https://localhost:9006/";
        public const string ZoomAuthenticateUrl = "https://zoom.us/oauth/authorize?response_type=code&client_id=" + ZoomClientId + "&redirect_uri=" + ZoomRedirectUri;
        public const string ZoomGetTokenUrl = "https://zoom.us/oauth/token?grant_type=authorization_code&code=";
        public const string ZoomRefreshTokenUrl = "https://zoom.us/oauth/token?grant_type=refresh_token&refresh_token=";
        public const string ZoomGetUserDataUrl = "https://api.zoom.us/v2/users/me";

        public const string Basic = "Basic";
        public const string Bearer = "Bearer";
    }
}
