/*
 * Static file-system helpers for the local screenshot store: sizes, listing, deleting and creating
 * directories and files. Most calls catch their own exceptions, log them, and return null, zero,
 * false or an empty sequence. Listing is lazy and top-level only, one directory level per call,
 * filtered by the capture file or capture directory pattern. Directory creation checks that the
 * directory is writable with a throwaway probe file, and the watcher ignores that file by its
 * extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Shared.ScreenshotStorage.LocalDisk
{
    internal static partial class LocalDiskScreenshotStorageHelper
    {
        public const string TestFileExtension = ".ignore";

        /// <summary>
        /// Sums the capture file and its thumbnail, counting each missing file as 0. For example, a
        /// 120000-byte capture with no thumbnail gives 120000.
        /// </summary>
        public static long GetSize(this CaptureFile captureFile)
        {
            long size = 0;
            size += GetFileSizeOrDefault(GetFileInfoOrDefault(captureFile.CaptureFilePath));
            size += GetFileSizeOrDefault(GetFileInfoOrDefault(captureFile.ThumbnailFilePath));
            return size;
        }

        /// <summary>
        /// Returns null when the file does not exist or the FileInfo cannot be built; the latter
        /// case is logged.
        /// </summary>
        public static FileInfo GetFileInfoOrDefault(string filePath)
        {
            FileInfo fileInfo = null;
            if (File.Exists(filePath))
            {
                try
                {
                    fileInfo = new FileInfo(filePath);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
            return fileInfo;
        }

        public static IEnumerable<ScreenshotPathWithSize> EnumerateScreenshots(string directory)
        {
            // The result is lazy and may contain nulls for files that disappear or fail to read
            // between listing and sizing.
            return EnumerateFiles(directory).Select(CreateScreenshotPathWithSize);
        }

        public static IEnumerable<string> EnumerateUserLevelDirectories(string rootDirectory)
        {
            return EnumerateSubdirectories(rootDirectory);
        }

        public static IEnumerable<string> EnumerateDeviceLevelDirectories(string userDirectory)
        {
            return EnumerateSubdirectories(userDirectory);
        }

        public static IEnumerable<string> EnumerateCaptureLevelDirectories(string captureDirectory)
        {
            // Only capture level filters names; user and device levels list every subdirectory.
            return EnumerateSubdirectories(captureDirectory, CaptureDirectory.DirectoryFilterFormat);
        }

        public static ScreenshotPathWithSize GetScreenshot(string path)
        {
            return CreateScreenshotPathWithSize(GetFileInfoOrDefault(path));
        }

        /// <summary>
        /// Returns true also when the directory never existed. With includeContents false, a
        /// non-empty directory makes Delete throw, so the result is false.
        /// </summary>
        public static bool DeleteDirectory(string directory, bool includeContents)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(directory);
                if (di.Exists) IOHelper.PerformIOActionWithRetry(() => di.Delete(includeContents));
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return false;
            }
            return true;
        }

        public static ScreenshotPathWithSize DeleteFile(string filePath, bool withRetry)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            if (fileInfo.Exists)
            {
                try
                {
                    // The size is read before deleting, because the record returned describes the
                    // file as it was.
                    ScreenshotPathWithSize storedEntity = CreateScreenshotPathWithSize(fileInfo);
                    // Deletion is retried only when withRetry is set. Returns null when the file
                    // was missing or could not be deleted.
                    if (withRetry) IOHelper.PerformIOActionWithRetry(() => fileInfo.Delete(), 4, 500, 500);
                    else fileInfo.Delete();
                    return storedEntity;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
            return null;
        }

        public static void EnsureDirectoryExists(string directory)
        {
            // Creating and probing a directory happens only when it is absent, so existing
            // directories are not probed.
            if (!Directory.Exists(directory)) CreateDirectory(directory);
        }

        public static void CreateDirectory(string directory)
        {
            IOHelper.PerformIOActionWithRetry(() => Directory.CreateDirectory(directory));
            // Throws if the new directory cannot be written to, since the probe file is not
            // caught.
            AssertDirectoryWritable(directory);
        }

        private static long GetFileSizeOrDefault(this FileInfo fileInfo)
        {
            return fileInfo?.Length ?? 0;
        }

        private static ScreenshotPathWithSize CreateScreenshotPathWithSize(this FileInfo fileInfo)
        {
            try
            {
                // FileInfo.Exists is sampled once. If the file vanishes before Length is read, the
                // IOException yields null.
                return fileInfo?.Exists == true ? new ScreenshotPathWithSize(fileInfo.FullName, fileInfo.Length) : null;
            }
            catch (IOException) { }
            return null;
        }

        private static IEnumerable<FileInfo> EnumerateFiles(string directory)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                if (directoryInfo.Exists == false) return Enumerable.Empty<FileInfo>();
                // The catch covers setting up the enumeration. Items pulled during iteration go
                // through EnumerateCatchException.
                return directoryInfo.EnumerateFiles(CaptureFile.FileFilterFormat, SearchOption.TopDirectoryOnly).EnumerateCatchException<FileInfo, IOException>();
            }
            catch (IOException e)
            {
                ApplicationLog.WriteError(new Exception("Failed to enumerate files in directory " + directory, e));
                return Enumerable.Empty<FileInfo>();
            }
        }

        private static IEnumerable<string> EnumerateSubdirectories(string directory, string filter = "*")
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                if (directoryInfo.Exists == false) return Enumerable.Empty<string>();
                // Returns full paths of immediate subdirectories matching the filter.
                return directoryInfo.EnumerateDirectories(filter, SearchOption.TopDirectoryOnly).EnumerateCatchException<DirectoryInfo, IOException>().Select(d => d.FullName);
            }
            catch (IOException e)
            {
                ApplicationLog.WriteError(new Exception("Failed to enumerate subdirectories in directory " + directory, e));
                return Enumerable.Empty<string>();
            }
        }

        private static IEnumerable<T> EnumerateCatchException<T, TException>(this IEnumerable<T> enumerable) where TException : Exception
        {
            // Yields items one at a time for as long as HandleUntilFirstException returns true,
            // stopping at the first false.
            var enumerator = enumerable.GetEnumerator();
            while (HandleUntilFirstException<T, TException>(out T current, ref enumerator)) yield return current;
        }

        private static void AssertDirectoryWritable(string directory)
        {
            // The random name avoids clashing with real files. The extension makes the watcher
            // skip this file.
            string testFilePath = Path.Combine(directory, Path.GetRandomFileName() + TestFileExtension);
            // DeleteOnClose removes the probe as soon as the stream is disposed, leaving the
            // directory unchanged.
            using (File.Create(testFilePath, 1, FileOptions.DeleteOnClose)) { }
        }
    }
}
