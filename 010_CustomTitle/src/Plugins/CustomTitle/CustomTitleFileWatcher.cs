/*
 * Raises Changed when one file is created, changed, deleted or renamed, or when its directory is
 * renamed while holding it. Start builds two FileSystemWatcher instances rooted one level above
 * the file's directory, and Stop tears them down. Start calls Stop first, so calling it again
 * restarts watching. File events pass through OnFileEvent and directory renames through OnRenamed,
 * and both end in OnChanged, which invokes the handlers kept in changed.
 */
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        /// <summary>
        /// Monitor locks are reentrant, so Start can call Stop while already holding this lock.
        /// </summary>
        private readonly object syncRoot;
        /// <summary>
        /// Removing the last handler leaves this null, which is why OnChanged checks for null.
        /// </summary>
        private EventHandler changed = delegate { };
        private FileSystemWatcher fileWatcher;
        private FileSystemWatcher directoryWatcher;
        private readonly string filePath;
        private readonly string fileName;
        private readonly string directory;
        private readonly string parentDirectory;

        public event EventHandler Changed
        {
            // This compare-and-swap loop retries with the newer list when another thread replaced
            // it between the read and the swap.
            add
            {
                EventHandler current = this.changed;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange<EventHandler>(ref this.changed, updated, expected);
                }
                while (current != expected);
            }
            remove
            {
                EventHandler current = this.changed;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange<EventHandler>(ref this.changed, updated, expected);
                }
                while (current != expected);
            }
        }

        public CustomTitleFileWatcher(string path)
        {
            this.syncRoot = new object();
            this.filePath = path;
            // For C:\a\b\title.txt, fileName is title.txt, directory is C:\a\b and parentDirectory
            // is C:\a.
            this.fileName = Path.GetFileName(path);
            this.directory = Path.GetDirectoryName(path);
            this.parentDirectory = Path.GetDirectoryName(this.directory);
        }

        public void Start()
        {
            lock (this.syncRoot)
            {
                // Failures, such as a null parent directory for a file in a root folder, are
                // swallowed, and any watcher created before the failure stays in place.
                try
                {
                    this.Stop();
                    // The name filter matches that name in any subfolder of the parent, so
                    // OnFileEvent must compare full paths.
                    this.fileWatcher = new FileSystemWatcher(this.parentDirectory, this.fileName);
                    this.fileWatcher.Deleted += new FileSystemEventHandler(this.OnFileEvent);
                    this.fileWatcher.Created += new FileSystemEventHandler(this.OnFileEvent);
                    this.fileWatcher.Changed += new FileSystemEventHandler(this.OnFileEvent);
                    this.fileWatcher.Renamed += new RenamedEventHandler(this.OnFileEvent);
                    this.fileWatcher.IncludeSubdirectories = true;
                    this.fileWatcher.EnableRaisingEvents = true;
                    // Catches renames of the file's directory, which the name-filtered watcher
                    // would miss.
                    this.directoryWatcher = new FileSystemWatcher(this.parentDirectory);
                    this.directoryWatcher.Renamed += new RenamedEventHandler(this.OnRenamed);
                    this.directoryWatcher.IncludeSubdirectories = true;
                    this.directoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception)
                {
                }
            }
        }

        public void Stop()
        {
            lock (this.syncRoot)
            {
                if (this.fileWatcher != null)
                {
                    this.fileWatcher.EnableRaisingEvents = false;
                    this.fileWatcher.Deleted -= new FileSystemEventHandler(this.OnFileEvent);
                    this.fileWatcher.Created -= new FileSystemEventHandler(this.OnFileEvent);
                    this.fileWatcher.Changed -= new FileSystemEventHandler(this.OnFileEvent);
                    this.fileWatcher.Renamed -= new RenamedEventHandler(this.OnFileEvent);
                    this.fileWatcher.Dispose();
                    this.fileWatcher = null;
                }
                if (this.directoryWatcher != null)
                {
                    this.directoryWatcher.EnableRaisingEvents = false;
                    this.directoryWatcher.Renamed -= new RenamedEventHandler(this.OnRenamed);
                    this.directoryWatcher.Dispose();
                    this.directoryWatcher = null;
                }
            }
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            lock (this.syncRoot)
            {
                // Events that arrive after Stop are dropped by the null check, and case is
                // ignored, so C:\A\B\Title.txt matches.
                if (this.fileWatcher != null && string.Compare(e.FullPath, this.filePath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    this.OnChanged();
                }
            }
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // Renaming C:\a\b to C:\a\c fires if C:\a\c\title.txt exists, renaming another folder
            // to C:\a\b fires if it holds the file, and renaming the file itself away fires
            // through the third test.
            bool fileExistsAtNewPath = File.Exists(Path.Combine(e.FullPath, this.fileName));
            if ((string.Compare(e.OldFullPath, this.directory, StringComparison.OrdinalIgnoreCase) == 0 && fileExistsAtNewPath)
                || (string.Compare(e.FullPath, this.directory, StringComparison.OrdinalIgnoreCase) == 0 && fileExistsAtNewPath)
                || string.Compare(e.OldFullPath, this.filePath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.OnChanged();
            }
        }

        private void OnChanged()
        {
            // The local copy keeps a handler removed on another thread from causing a null call.
            EventHandler eventHandler = this.changed;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }
    }
}
