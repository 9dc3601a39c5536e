using System;

namespace Finkit.ManicTime.Shared.Screenshots.Storage.Observer
{
    /// <summary>
    /// A screenshot file of the storage, with the user (null in a single-user store), storage
    /// id and capture day its folders name; Size is null when the file is gone.
    /// </summary>
    public class ScreenshotStorageEntity
    {
        public int? UserId { get; private set; }
        public string StorageId { get; private set; }
        public DateTime Date { get; private set; }
        public string Path { get; private set; }
        public long? Size { get; private set; }

        public ScreenshotStorageEntity(int? userId, string storageId, DateTime date, string path, long? size)
        {
            UserId = userId;
            StorageId = storageId;
            Date = date;
            Path = path;
            Size = size;
        }
    }
}
