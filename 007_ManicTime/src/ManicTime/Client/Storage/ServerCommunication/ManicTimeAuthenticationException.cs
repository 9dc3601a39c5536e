using System.Security.Authentication;

namespace ManicTime.Client.Storage.ServerCommunication
{
    /// <summary>
    /// Carries the authentication status so callers can react without parsing the message.
    /// </summary>
    public class ManicTimeAuthenticationException : AuthenticationException
    {
        public HttpAuthenticationStatus AuthenticationStatus { get; }

        public ManicTimeAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public ManicTimeAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus, string message) : base(message)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public ManicTimeAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus, string message, System.Exception innerException) : base(message, innerException)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        /// <summary>
        /// Builds a user-facing message from the result; any other status gives an exception marked
        /// Success with no message.
        /// </summary>
        public static ManicTimeAuthenticationException Create(HttpAuthenticationResult authenticationResult)
        {
            switch (authenticationResult.Status)
            {
                case HttpAuthenticationStatus.InvalidCredentials:
                    // OAuth sign-in has no domain, so the domain hint is left out.
                    if (authenticationResult is OAuthHttpAuthenticationResult)
                    {
                        return new ManicTimeAuthenticationException(authenticationResult.Status, "Invalid username or password.");
                    }
                    return new ManicTimeAuthenticationException(authenticationResult.Status,
                        "Invalid username or password.\nPlease make sure username follows format 'Domain/Username'.");
                case HttpAuthenticationStatus.UnsupportedAuthenticationMethod:
                    return new ManicTimeAuthenticationException(authenticationResult.Status,
                        $"Unsupported authentication method, should use '{authenticationResult.SupportedAuthenticationMethod}' instead.");
                default:
                    return new ManicTimeAuthenticationException(HttpAuthenticationStatus.Success);
            }
        }
    }
}
