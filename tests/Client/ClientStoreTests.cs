using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Screenshots.Storage;
using ManicTime.Client.Storage.SslCertificates;
using Xunit;

namespace Tests.Client
{
    [Collection("Client")]
    public class ClientStoreTests
    {
        private readonly ClientHostFixture _client;

        public ClientStoreTests(ClientHostFixture client)
        {
            _client = client;
        }

        [Fact]
        public async Task An_accepted_ssl_certificate_is_saved_and_read_back()
        {
            var database = _client.Resolve<ISslCertificateExceptionDatabase>();

            // SaveAsync sets the timestamp itself. The read copy keeps the first save's value, and
            // saving that copy again yields a different one.
            var saved = await database.SaveAsync(new SslCertificateException("3F2A9C", null, DateTime.UtcNow), CancellationToken.None);
            var read = await database.GetAsync("3F2A9C", CancellationToken.None);
            var savedAgain = await database.SaveAsync(read, CancellationToken.None);

            Assert.Equal("3F2A9C", read.CertificateThumbprint);
            Assert.Equal(saved.Timestamp, read.Timestamp);
            Assert.NotEqual(read.Timestamp, savedAgain.Timestamp);
            // An unknown thumbprint reads as null, not as an error.
            Assert.Null(await database.GetAsync("7B01DE", CancellationToken.None));
        }

        [Fact]
        public async Task The_screenshot_sequence_counts_up_per_user_and_device()
        {
            var database = _client.Resolve<ScreenshotCaptureStateDatabase>();

            // The first increment for a pair gives 1, so the second gives 2. A null user and user
            // 7 on the same device are counted apart.
            await database.IncrementSequenceAsync(null, "laptop-1", CancellationToken.None);
            var second = await database.IncrementSequenceAsync(null, "laptop-1", CancellationToken.None);
            var otherUser = await database.IncrementSequenceAsync(7, "laptop-1", CancellationToken.None);

            Assert.Equal(2, second.Sequence);
            Assert.Equal(2, (await database.GetSequenceAsync(null, "laptop-1", CancellationToken.None)).Sequence);
            Assert.Equal(1, otherUser.Sequence);
            // A pair that was never incremented reads as null, not as a sequence of 0.
            Assert.Null(await database.GetSequenceAsync(null, "desktop-2", CancellationToken.None));
        }
    }
}
