namespace ManicTime.Client.Storage.ServerCommunication
{
    /// <summary>
    /// Outcome of an authentication attempt, plus the method the server accepts when the method was
    /// rejected.
    /// </summary>
    public class HttpAuthenticationResult
    {
        public HttpAuthenticationStatus Status { get; }

        public string SupportedAuthenticationMethod { get; }

        public HttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod)
        {
            Status = status;
            SupportedAuthenticationMethod = supportedAuthenticationMethod;
        }
    }
}
