using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.Storage.ServerCommunication;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Tests signing in to a server before its settings are saved: asks the server how it signs
    /// in, then signs in that way with the user and password (a server that asks for nothing lets
    /// any user in). A refused sign-in throws the exception that tells the user why.
    /// </summary>
    public class TestServerConnection
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;

        public TestServerConnection(ServerHttpClientFactory serverHttpClientFactory)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
        }

        /// <summary>
        /// A token sign-in returns an OAuthHttpAuthenticationResult with the token to save.
        /// </summary>
        public async Task<HttpAuthenticationResult> TestAsync(string serverUrl, string username, string password, CancellationToken cancellationToken)
        {
            using (var httpClient = _serverHttpClientFactory.CreateHttpClient(serverUrl, NoCredentials.Value))
            {
                var authenticationType = await httpClient.GetAuthenticationTypeAsync(cancellationToken).ConfigureAwait(false);
                var result = authenticationType == HttpAuthenticationMethods.Bearer
                    ? await httpClient.AuthenticateOAuthAsync(username, password, cancellationToken).ConfigureAwait(false)
                    : await httpClient.AuthenticateNtlmAsync(new NetworkCredential(username, password), cancellationToken).ConfigureAwait(false);
                if (result.Status != HttpAuthenticationStatus.Success)
                    throw ManicTimeAuthenticationException.Create(result);
                return result;
            }
        }
    }
}
