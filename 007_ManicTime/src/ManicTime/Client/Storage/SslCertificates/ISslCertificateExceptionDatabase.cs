/*
 * Looks up a stored SSL certificate exception by certificate thumbprint and saves one, both
 * asynchronously. SaveAsync returns an SslCertificateException rather than nothing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.SslCertificates
{
	public interface ISslCertificateExceptionDatabase
	{
		Task<SslCertificateException> GetAsync(string certificateThumbprint, CancellationToken cancellationToken);
		Task<SslCertificateException> SaveAsync(SslCertificateException sslCertificateException, CancellationToken cancellationToken);
	}
}
