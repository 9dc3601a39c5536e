using System;
using System.Reactive.Subjects;

namespace ManicTime.Client.Licensing
{
    /// <summary>
    /// The client's licence. The client starts without one; a licence that the cloud profile
    /// grants supports all features. Only the cloud licence check changes the current licence,
    /// and every change is pushed to CurrentChanged.
    /// </summary>
    public class License
    {
        private static readonly Subject<LicenseChanged> CurrentChangedSubject = new Subject<LicenseChanged>();
        private static readonly object SyncRoot = new object();

        private License(string cloudLicense)
        {
            CloudLicense = cloudLicense;
        }

        public static License Current { get; private set; } = new License(null);

        public static IObservable<LicenseChanged> CurrentChanged => CurrentChangedSubject;

        /// <summary>
        /// The licence as the cloud profile gave it; null without one.
        /// </summary>
        public string CloudLicense { get; }

        public bool SupportsAllFeatures()
        {
            return CloudLicense != null;
        }

        internal static void SetCloudLicense(string cloudLicense)
        {
            LicenseChanged licenseChanged;
            lock (SyncRoot)
            {
                licenseChanged = new LicenseChanged(Current, new License(cloudLicense));
                Current = licenseChanged.LicenseAfterChange;
            }
            CurrentChangedSubject.OnNext(licenseChanged);
        }
    }
}
