using Shared.Storage;

namespace ManicTime.Client.Storage.SslCertificates
{
    /// <summary>
    /// A certificate thumbprint stored as trusted, keyed by that thumbprint.
    /// </summary>
    public class SslCertificateException
    {
        public string CertificateThumbprint { get; }

        /// <summary>
        /// Null for an exception that has not been saved yet; SaveAsync uses this to choose create
        /// over update.
        /// </summary>
        public RandomSequence Timestamp { get; }

        public System.DateTime UpdatedUtcTime { get; }

        public SslCertificateException(string certificateThumbprint, RandomSequence timestamp, System.DateTime updatedUtcTime)
        {
            CertificateThumbprint = certificateThumbprint;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }
    }
}
