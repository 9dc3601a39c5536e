using Shared.Storage;

namespace ManicTime.Client.Storage.SslCertificates
{
    public class SslCertificateExceptionDto
    {
        public string CertificateThumbprint { get; set; }

        public string Timestamp { get; set; }

        public System.DateTime UpdatedUtcTime { get; set; }

        public SslCertificateException CreateSslCertificateException()
        {
            // Parses the stored string timestamp back into its sequence form.
            return new SslCertificateException(CertificateThumbprint, RandomSequence.Parse(Timestamp), UpdatedUtcTime);
        }

        public static SslCertificateExceptionDto CreateFromSslCertificateException(SslCertificateException sslCertificateException)
        {
            if (sslCertificateException == null)
            {
                return null;
            }

            return new SslCertificateExceptionDto
            {
                CertificateThumbprint = sslCertificateException.CertificateThumbprint,
                Timestamp = sslCertificateException.Timestamp?.Format(),
                UpdatedUtcTime = sslCertificateException.UpdatedUtcTime,
            };
        }
    }
}
