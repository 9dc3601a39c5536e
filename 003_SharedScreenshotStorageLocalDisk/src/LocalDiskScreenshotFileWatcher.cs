/*
 * Turns file-system events under one screenshot directory into a stream of screenshot storage
 * changes. SetObservationDirectory creates the directory if needed and starts a FileSystemWatcher
 * over it and all its subdirectories; the watcher's four handlers feed the four Handle methods.
 * Each Handle method skips probe files, parses the path relative to the observed root, and, if it
 * parses, pushes a Create, Modify, Delete or Rename record to one shared subject. That subject
 * outlives any single watcher, so subscribers keep their subscription when the directory is
 * changed or observation is disabled.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Screenshots.Storage.Observer;
using Microsoft.Extensions.Logging;

namespace Shared.ScreenshotStorage.LocalDisk
{
    /// <summary>
    /// Holds at most one FileSystemWatcher at a time. _observedDirectory always names the root of
    /// the current watcher.
    /// </summary>
    internal class LocalDiskScreenshotFileWatcher
    {
        /// <summary>
        /// Single stream that every watcher instance publishes to. Rx Subject calls its observers
        /// synchronously inside OnNext, so subscriber code runs on the FileSystemWatcher's event
        /// thread.
        /// </summary>
        private readonly Subject<ScreenshotStorageEntityChanged> _changeSubject = new Subject<ScreenshotStorageEntityChanged>();
        private readonly bool _isMultipleUserStorage;
        /// <summary>
        /// Size lookup supplied by the owner and called lazily through the parser's size factory.
        /// </summary>
        private readonly Func<string, long> _getFileSizeOrZero;
        private readonly ILogger _logger;
        private FileSystemWatcher _fileSystemWatcher;
        private string _observedDirectory;

        public LocalDiskScreenshotFileWatcher(bool isMultipleUserStorage, Func<string, long> getFileSizeOrZero, ILogger logger)
        {
            _isMultipleUserStorage = isMultipleUserStorage;
            _getFileSizeOrZero = getFileSizeOrZero;
            _logger = logger;
        }

        public IObservable<ScreenshotStorageEntityChanged> Observe() => _changeSubject;

        public void SetObservationDirectory(string directory)
        {
            // Dispose any earlier watcher first, so two watchers never publish for different roots
            // at once.
            Disable();
            DirectoryInfo di = new DirectoryInfo(directory);
            if (!di.Exists) IOHelper.PerformIOActionWithRetry(di.Create);
            // FullName makes the root absolute, so the parser compares it with the absolute paths
            // that the watcher events carry.
            _observedDirectory = di.FullName;
            _fileSystemWatcher = new FileSystemWatcher(_observedDirectory);
            _fileSystemWatcher.Created += OnFileCreated;
            _fileSystemWatcher.Changed += OnFileChanged;
            _fileSystemWatcher.Deleted += OnFileDeleted;
            _fileSystemWatcher.Renamed += OnFileRenamed;
            // With Size in the filter, a file that grows while being written raises Changed
            // events, which become Modify records.
            _fileSystemWatcher.NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.Size;
            _fileSystemWatcher.IncludeSubdirectories = true;
            // Raising is switched on last, after the handlers and filter are in place.
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        public void Disable()
        {
            // Null-safe, so calling it twice or before any directory is set does nothing. The
            // subject stays open.
            _fileSystemWatcher?.Dispose();
            _fileSystemWatcher = null;
        }

        #region FileSystemWatcher operations

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            HandleFileCreate(e.Name, e.FullPath);
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            HandleFileChange(e.Name, e.FullPath);
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            HandleFileDelete(e.Name, e.FullPath);
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            HandleFileRename(e.Name, e.OldFullPath, e.FullPath);
        }
        #endregion

        #region File operations handler

        /// <summary>
        /// The try block also covers OnNext, so an exception thrown by a subscriber is logged here
        /// rather than reaching the watcher's thread.
        /// </summary>
        private void HandleFileCreate(string fileName, string path)
        {
            try
            {
                if (IsTestFile(fileName)) return;
                ScreenshotStorageEntity ssEntity;
                if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(_observedDirectory, path, () => _getFileSizeOrZero(path), _isMultipleUserStorage, out ssEntity)) return;
                // Create records carry no old entity, only the new one.
                _changeSubject.OnNext(new ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange.Create, null, ssEntity));
            }
            catch (Exception e)
            {
                _logger.LogError(e, null);
            }
        }

        private void HandleFileChange(string fileName, string path)
        {
            try
            {
                if (IsTestFile(fileName)) return;
                ScreenshotStorageEntity ssEntity;
                if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(_observedDirectory, path, () => _getFileSizeOrZero(path), _isMultipleUserStorage, out ssEntity)) return;
                _changeSubject.OnNext(new ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange.Modify, null, ssEntity));
            }
            catch (Exception e)
            {
                _logger.LogError(e, null);
            }
        }

        private void HandleFileDelete(string fileName, string path)
        {
            try
            {
                if (IsTestFile(fileName)) return;
                // The path is already gone on delete, so the size factory yields null instead of
                // touching the disk.
                if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(_observedDirectory, path, () => (long?)null, _isMultipleUserStorage, out ScreenshotStorageEntity ssEntity)) return;
                // Delete records carry only the old entity.
                _changeSubject.OnNext(new ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange.Delete, ssEntity, null));
            }
            catch (Exception e)
            {
                _logger.LogError(e, null);
            }
        }

        private void HandleFileRename(string fileName, string oldPath, string newPath)
        {
            try
            {
                // Only the new name is checked against the test extension.
                if (IsTestFile(fileName)) return;
                // Both the old and the new path must parse as storage entities, or the rename
                // produces no record. Both size factories read the new path.
                if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(_observedDirectory, oldPath, () => _getFileSizeOrZero(newPath), _isMultipleUserStorage, out ScreenshotStorageEntity oldSSEntity)) return;
                if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(_observedDirectory, newPath, () => _getFileSizeOrZero(newPath), _isMultipleUserStorage, out ScreenshotStorageEntity newSSEntity)) return;
                _changeSubject.OnNext(new ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange.Rename, oldSSEntity, newSSEntity));
            }
            catch (Exception e)
            {
                _logger.LogError(e, null);
            }
        }
        #endregion

        #region Helpers

        private bool IsTestFile(string fileName)
        {
            // Matches probe files written by AssertDirectoryWritable, comparing
            // case-insensitively. A null name yields false.
            return fileName?.EndsWith(LocalDiskScreenshotStorageHelper.TestFileExtension,
                       StringComparison.InvariantCultureIgnoreCase) == true;
        }
        #endregion

        public void Dispose()
        {
            // The watcher is stopped before the subject is disposed.
            Disable();
            _changeSubject?.Dispose();
        }
    }
}
