namespace ManicTime.Client.Storage.ServerCommunication
{
    /// <summary>
    /// An authentication result that also carries the OAuth access token.
    /// </summary>
    public class OAuthHttpAuthenticationResult : HttpAuthenticationResult
    {
        public string AccessToken { get; }

        public OAuthHttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod, string accessToken = null)
            : base(status, supportedAuthenticationMethod)
        {
            AccessToken = accessToken;
        }
    }
}
