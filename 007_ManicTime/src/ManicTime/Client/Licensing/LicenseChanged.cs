namespace ManicTime.Client.Licensing
{
    /// <summary>
    /// Holds both licences of one change, as pushed on License.CurrentChanged.
    /// </summary>
    public class LicenseChanged
    {
        public LicenseChanged(License licenseBeforeChange, License licenseAfterChange)
        {
            LicenseBeforeChange = licenseBeforeChange;
            LicenseAfterChange = licenseAfterChange;
        }

        public License LicenseBeforeChange { get; }

        public License LicenseAfterChange { get; }
    }
}
