namespace ClientPlugins.Timelines.Zoom.Models
{
    /// <summary>
    /// A user's "type" as Zoom's API gives it.
    /// </summary>
    public enum LicenseType
    {
        Basic = 1,
        Licensed = 2,
        OnPrem = 3
    }
}
