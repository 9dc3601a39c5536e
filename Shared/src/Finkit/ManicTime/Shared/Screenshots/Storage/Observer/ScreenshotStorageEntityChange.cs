namespace Finkit.ManicTime.Shared.Screenshots.Storage.Observer
{
    /// <summary>
    /// The kinds of change reported for a storage entity.
    /// </summary>
    public enum ScreenshotStorageEntityChange
    {
        Create,
        Modify,
        Delete,
        Rename
    }
}
