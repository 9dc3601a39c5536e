using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage.ServerCommunication;
using SyncServer;
using Xunit;

namespace Tests.Client
{
    [Collection("Client")]
    public class ServerSignInTests
    {
        private readonly ClientHostFixture _client;

        public ServerSignInTests(ClientHostFixture client)
        {
            _client = client;
        }

        [Fact]
        public async Task An_anonymous_server_names_no_sign_in_and_lets_any_user_in()
        {
            // No user or password in the options makes the server anonymous.
            var server = _client.StartServer();
            using (var httpClient = _client.CreateHttpClient(server))
                Assert.Null(await httpClient.GetAuthenticationTypeAsync(CancellationToken.None));

            // A domain-style user with any password is let in, and NTLM is reported as the method.
            var result = await _client.Resolve<TestServerConnection>().TestAsync(server.Url, @"OFFICE\ann", "any", CancellationToken.None);

            Assert.Equal(HttpAuthenticationStatus.Success, result.Status);
            Assert.Equal(HttpAuthenticationMethods.Ntlm, result.SupportedAuthenticationMethod);
        }

        [Fact]
        public async Task The_password_grant_gives_a_token_the_server_accepts_and_a_wrong_password_is_refused()
        {
            var server = _client.StartServer(new ServerOptions { User = "ann", Password = "secret" });
            var testServerConnection = _client.Resolve<TestServerConnection>();
            using (var httpClient = _client.CreateHttpClient(server))
                Assert.Equal(HttpAuthenticationMethods.Bearer, await httpClient.GetAuthenticationTypeAsync(CancellationToken.None));

            // The right password yields an OAuth result that carries the access token used below.
            var signedIn = Assert.IsType<OAuthHttpAuthenticationResult>(await testServerConnection.TestAsync(server.Url, "ann", "secret", CancellationToken.None));
            // A wrong password throws from TestAsync instead of returning a failed status.
            var refused = await Assert.ThrowsAsync<ManicTimeAuthenticationException>(() => testServerConnection.TestAsync(server.Url, "ann", "wrong", CancellationToken.None));

            Assert.Equal(HttpAuthenticationStatus.InvalidCredentials, refused.AuthenticationStatus);
            Assert.Equal("Invalid username or password.", refused.Message);
            using (var httpClient = _client.CreateHttpClient(server, new OAuthCredentials(signedIn.AccessToken)))
            {
                Assert.Equal(HttpStatusCode.OK, (await httpClient.GetHomeAsync(CancellationToken.None)).StatusCode);
                Assert.Equal(HttpAuthenticationStatus.Success, (await httpClient.TestOAuthAsync(signedIn.AccessToken, CancellationToken.None)).Status);
                // TestOAuthAsync reports an unknown token as a status and does not throw.
                Assert.Equal(HttpAuthenticationStatus.InvalidCredentials, (await httpClient.TestOAuthAsync("forged", CancellationToken.None)).Status);
            }
        }
    }
}
