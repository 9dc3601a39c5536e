namespace Finkit.ManicTime.Shared.Screenshots.Storage.Observer
{
    /// <summary>
    /// One change in the storage: a create or modify carries the new entity, a delete the old
    /// one, a rename both.
    /// </summary>
    public class ScreenshotStorageEntityChanged
    {
        public ScreenshotStorageEntityChange Change { get; private set; }
        public ScreenshotStorageEntity OldEntity { get; private set; }
        public ScreenshotStorageEntity NewEntity { get; private set; }

        public ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange change, ScreenshotStorageEntity oldEntity, ScreenshotStorageEntity newEntity)
        {
            Change = change;
            OldEntity = oldEntity;
            NewEntity = newEntity;
        }
    }
}
