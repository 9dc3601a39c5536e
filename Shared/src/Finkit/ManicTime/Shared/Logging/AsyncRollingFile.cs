using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>
    /// A text file that is appended to in the background, in the order of the appends. Once it
    /// would grow past its size it is rolled: it becomes "name.1.ext" (the older ones move up one,
    /// and those past the count, or older than the age in days, are deleted) and a new file starts.
    /// A failed write goes to the error handler.
    /// </summary>
    public class AsyncRollingFile
    {
        private static readonly Encoding NoByteOrderMark = new UTF8Encoding(false);

        private readonly object _sync = new object();
        private readonly string _filePath;
        private readonly int _maxOldFileAgeInDays;
        private readonly int _maxOldFileCount;
        private readonly long _maxFileSize;
        private readonly Action<Exception> _onError;
        private Task _lastAppend = Task.CompletedTask;

        /// <summary>
        /// The temp folder is not needed by this file, which rolls by renaming in its own folder.
        /// </summary>
        public AsyncRollingFile(string filePath, int maxOldFileAgeInDays, int maxOldFileCount, int maxFileSizeInMb, string tempPath, Action<Exception> onError)
        {
            _filePath = filePath;
            _maxOldFileAgeInDays = maxOldFileAgeInDays;
            _maxOldFileCount = maxOldFileCount;
            _maxFileSize = maxFileSizeInMb * 1024L * 1024L;
            _onError = onError;
        }

        public Task AppendAsync(string text)
        {
            lock (_sync)
            {
                _lastAppend = _lastAppend.ContinueWith(_ => Append(text), TaskScheduler.Default);
                return _lastAppend;
            }
        }

        private void Append(string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
                var file = new FileInfo(_filePath);
                if (file.Exists && file.Length > 0 && file.Length + NoByteOrderMark.GetByteCount(text) > _maxFileSize)
                    Roll();
                File.AppendAllText(_filePath, text, NoByteOrderMark);
            }
            catch (Exception ex)
            {
                _onError?.Invoke(ex);
            }
        }

        private void Roll()
        {
            for (var i = _maxOldFileCount; i >= 1; i--)
            {
                var oldPath = GetOldFilePath(i);
                if (!File.Exists(oldPath))
                    continue;
                if (i == _maxOldFileCount || File.GetLastWriteTimeUtc(oldPath) < DateTime.UtcNow.AddDays(-_maxOldFileAgeInDays))
                    File.Delete(oldPath);
                else
                    File.Move(oldPath, GetOldFilePath(i + 1));
            }

            if (_maxOldFileCount > 0)
                File.Move(_filePath, GetOldFilePath(1));
            else
                File.Delete(_filePath);
        }

        private string GetOldFilePath(int number)
        {
            var extension = Path.GetExtension(_filePath);
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_filePath)), Path.GetFileNameWithoutExtension(_filePath) + "." + number + extension);
        }
    }
}
