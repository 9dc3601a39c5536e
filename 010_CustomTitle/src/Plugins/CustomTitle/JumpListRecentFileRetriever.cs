/*
 * Finds the newest jump-list entry whose file name matches a document name, by reading the
 * automatic-destination jump-list files in the user's Windows Recent folder. Loaded lists are
 * cached by file name without extension. A list is reloaded only when its file was written after
 * the cached copy and is dropped once older than _timeToKeep. A full folder scan keeps only files
 * written within that window whose name is not in _chromeExecutables. SetIsEnabled(true) starts
 * one background scan per instance, and later lookups rescan synchronously before searching the
 * cached lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Files older than this are skipped on a full scan, and cached lists older than this are
        /// evicted.
        /// </summary>
        private readonly TimeSpan _timeToKeep = TimeSpan.FromHours(3);

        private readonly TimeSpan _timeToCheck = TimeSpan.FromSeconds(3);

        private readonly string[] _chromeExecutables =
            { "chrome.exe", "GoogleChromePortable.exe" };

        /// <summary>
        /// Keyed by jump-list file name without extension. The value keeps the file's last write
        /// time at load, which both reloading and eviction compare against.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _cachedAppInfos =
            new Dictionary<string, AutomaticDestinationWithTimestamp>();
        
        /// <summary>
        /// Maps an int id to a key of _cachedAppInfos, read by GetDestinationForRecentData.
        /// </summary>
        private readonly LruCache<int, string> _folderOverride = new LruCache<int, string>(11, TimeSpan.FromSeconds(1));

        private readonly object _lock = new object();
        /// <summary>
        /// Set under _lock so the background population starts at most once per instance, however
        /// often SetIsEnabled(true) is called.
        /// </summary>
        private bool _executionHasBeenStarted;
        private bool _isEnabled;

        public bool IsEnabled
        {
            get => _isEnabled;
            private set => _isEnabled = value;
        }

        /// <summary>
        /// Disabling only clears the flag, so a scan already started keeps running, and enabling
        /// again never starts a second scan.
        /// </summary>
        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;
            if (enabled)
                EnsureCachePopulatedAsync();
        }

        private (string filePath, string documentName, DateTimeOffset? timestamp) GetRecentlyUsedFromName(string name)
        {
            AddAutomaticDestination();
            return GetRecentlyUsedAppData(name, _cachedAppInfos.Select(x => x.Value).ToArray());
        }

        /// <summary>
        /// Refreshes only the given app's file and searches it alone. A default tuple means no
        /// match, so the method falls back to a full rescan and a search over every cached list.
        /// </summary>
        private (string filePath, string documentName, DateTimeOffset? timestamp) GetRecentlyUsedForApp(AutomaticDestinationWithTimestamp appDestination, string name)
        {
            AddAutomaticDestination(appDestination);
            var recentFileShort =
                GetRecentlyUsedAppData(name, appDestination);
            if (!recentFileShort.Equals(default((string, string, DateTimeOffset?))))
                return recentFileShort;

            return GetRecentlyUsedFromName(name);
        }

        /// <summary>
        /// Returns null when the id has no app id or that app id has no cached list.
        /// </summary>
        private AutomaticDestinationWithTimestamp GetDestinationForRecentData(int id)
        {
            var appId = _folderOverride.GetValueOrDefault(id);
            if (appId == null)
                return null;

            return _cachedAppInfos.GetValueOrDefault(appId);
        }

        /// <summary>
        /// Candidates are entries whose path contains docname, ignoring case. Sorted newest first,
        /// the first whose file name passes IsSamePath wins; with none, the all-null default tuple
        /// is returned.
        /// </summary>
        private (string filePath, string documentName, DateTimeOffset? timestamp) GetRecentlyUsedAppData(string docname, params AutomaticDestinationWithTimestamp[] appInfos)
        {
            var result =
                appInfos
                    .SelectMany(appInfo => appInfo.AutomaticDestination.DestListEntries
                        .Select(entry => new
                        {
                            entry,
                            sourceName = Path.GetFileNameWithoutExtension(appInfo.AutomaticDestination.SourceFile)
                        }))
                    .Where(x => x.entry.Path.Contains(docname, StringComparison.OrdinalIgnoreCase))
                    .Select(x =>
                    {
                        // An entry whose projection throws is dropped instead of failing the whole
                        // search.
                        try
                        {
                            return new
                            {
                                path = x.entry.Path,
                                name = Path.GetFileName(x.entry.Path),
                                timestamp = x.entry.LastModified,
                                x.sourceName
                            };
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                    })
                    .Where(x => x != null)
                    .OrderByDescending(x => x.timestamp)
                    .ToArray()
                    .FirstOrDefault(x => IsSamePath(x.name, docname));

            if (result == null)
                return default;

            return (result.path, result.name, result.timestamp);
        }

        /// <summary>
        /// A null appInfo means a full folder scan; otherwise only that app's source file is read.
        /// </summary>
        private void AddAutomaticDestination(AutomaticDestinationWithTimestamp appInfo = null)
        {
            var fileEntries = GetFileEntries(appInfo?.AutomaticDestination.SourceFile);
            foreach (var fileEntry in fileEntries)
            {
                var cached = _cachedAppInfos.GetValueOrDefault(fileEntry.Name);
                // A list is reloaded when it is unseen or its file was written since the cached
                // copy. For example, a copy cached at 10:00 reloads when the file is written at
                // 10:05, and equal times keep the cache.
                if (cached == null || fileEntry.LastWriteTime > cached.Timestamp)
                {
                    var destination = JumpList.JumpList.LoadAutoJumplist(fileEntry.Path);
                    _cachedAppInfos[fileEntry.Name] = new AutomaticDestinationWithTimestamp(destination, fileEntry.LastWriteTime);
                }
            }

            // Evicts lists whose cached write time is past _timeToKeep, keyed by their SourceFile
            // name without extension. For example, at 13:30 a list written at 10:00 goes and one
            // written at 11:00 stays. A single app file loaded above with an old write time is
            // evicted at once.
            var keys = _cachedAppInfos
                .Select(x => x.Value)
                .Where(IsExpired)
                .Select(x => Path.GetFileNameWithoutExtension(x.AutomaticDestination.SourceFile))
                .ToArray();
            
            foreach (var key in keys)
            {
                _cachedAppInfos.Remove(key);
            }
        }

        private FileEntry[] GetFileEntries(string appPath)
        {
            // A null path lists every automatic-destination file under the user's roaming
            // application data and keeps the recent non-Chrome ones.
            if (appPath == null)
            {
                var automaticDestinationFileInfos = new
                        DirectoryInfo(
                            Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                @"Microsoft\Windows\Recent\AutomaticDestinations"))
                    .GetFiles(@"*.automaticDestinations-ms");
                return automaticDestinationFileInfos
                    .Select(x => FileEntry.Create(x.FullName, x.LastWriteTime))
                    .Where(IsRecentNonChrome)
                    .ToArray();
            }

            // A single given file skips the recency and Chrome filters.
            var fileInfo = new FileInfo(appPath);
            var fileEntry = FileEntry.Create(appPath, fileInfo.LastWriteTime);
            return new[] { fileEntry };
        }

        private void EnsureCachePopulatedAsync()
        {
            lock (_lock)
            {
                if (_executionHasBeenStarted)
                {
                    return;
                }
                // The scan is queued and the flag set under the same lock, so no second caller can
                // start another scan.
                Task.Run(() => AddAutomaticDestination());
                _executionHasBeenStarted = true;
            }
        }

        /// <summary>
        /// Path must start with name, ignoring case. After that prefix, it matches either when
        /// nothing is left or when the rest begins with a dot.
        /// </summary>
        internal static bool IsSamePath(string path, string name)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (!path.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var rest = path.Substring(name.Length);
            // IndexOf and LastIndexOf agree only for zero or one space. For path 'report.txt' and
            // name 'report', the rest '.txt' has no space and matches. For 'report.txt - Notepad',
            // the rest has two spaces and fails.
            if (rest.StartsWith(".") && rest.IndexOf(' ') == rest.LastIndexOf(' '))
            {
                return true;
            }

            return rest == string.Empty;
        }

        private bool IsExpired(AutomaticDestinationWithTimestamp source)
        {
            return source.Timestamp < DateTime.Now.Subtract(_timeToKeep);
        }

        private bool IsRecentNonChrome(FileEntry source)
        {
            if (source.LastWriteTime > DateTime.Now.Subtract(_timeToKeep))
                return !_chromeExecutables.Contains(source.Name);

            return false;
        }

        /// <summary>
        /// Name is the file name without extension and serves as the cache key.
        /// </summary>
        internal class FileEntry
        {
            private readonly string _path;
            private readonly string _name;
            private readonly DateTime _lastWriteTime;

            public string Path => _path;
            public string Name => _name;
            public DateTime LastWriteTime => _lastWriteTime;

            public FileEntry(string path, string name, DateTime lastWriteTime)
            {
                _path = path;
                _name = name;
                _lastWriteTime = lastWriteTime;
            }

            public static FileEntry Create(string filePath, DateTime lastWriteTime)
            {
                var fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                return new FileEntry(filePath, fileName, lastWriteTime);
            }
        }
    }
}
