using System;
using System.IO;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests.Plugins
{
    public class CustomTitleTests
    {
        /// <summary>
        /// Both windows share a title but differ in handle, so the cache must tell them apart by
        /// handle.
        /// </summary>
        private static readonly ApplicationInfo Window = new ApplicationInfo { MainWindowHwnd = new IntPtr(7), WindowTitle = "report - Editor" };
        private static readonly ApplicationInfo OtherWindow = new ApplicationInfo { MainWindowHwnd = new IntPtr(8), WindowTitle = "report - Editor" };

        [Fact]
        public void The_recent_file_cache_gives_a_window_its_document_until_another_window_asks()
        {
            var cache = new RecentFileCache();
            var document = new DocumentInfo { Path = "report.txt" };

            cache.Cache(Window, document);

            Assert.Same(document, cache.GetOrClearFromCache(Window));
            // The same handle with a different title also gives null.
            Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { MainWindowHwnd = Window.MainWindowHwnd, WindowTitle = "notes - Editor" }));
            cache.Cache(Window, document);
            // Asking with another window clears the entry, so the first window gets null
            // afterwards too.
            Assert.Null(cache.GetOrClearFromCache(OtherWindow));
            Assert.Null(cache.GetOrClearFromCache(Window));
        }

        [Fact]
        public void Jump_list_retries_run_out_after_twenty_and_start_again_when_the_window_changes()
        {
            var cache = new RecentFileCache();

            // Twenty checks pass and the twenty-first reports the limit exceeded.
            for (var i = 0; i < 20; i++)
                Assert.False(cache.CheckJumpListFileRetryExceeded());
            Assert.True(cache.CheckJumpListFileRetryExceeded());
            // Passing false still reports the limit as exceeded.
            Assert.True(cache.CheckJumpListFileRetryExceeded(false));

            cache.Cache(Window, new DocumentInfo());
            // Seeing another window through GetOrClearFromCache resets the retry count.
            cache.GetOrClearFromCache(OtherWindow);
            Assert.False(cache.CheckJumpListFileRetryExceeded(false));
        }

        [Fact]
        public void The_file_watcher_reports_its_file_changed_and_its_folder_renamed_but_not_a_same_named_file_beside_it()
        {
            var root = Directory.CreateTempSubdirectory("custom-title").FullName;
            var file = Path.Combine(root, "titles", "title.txt");
            var sameNamed = Path.Combine(root, "other", "title.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Directory.CreateDirectory(Path.GetDirectoryName(sameNamed));
            File.WriteAllText(file, "first");
            File.WriteAllText(sameNamed, "first");
            var watcher = new CustomTitleFileWatcher(file);
            var changed = new AutoResetEvent(false);
            watcher.Changed += (sender, e) => changed.Set();
            watcher.Start();
            try
            {
                File.AppendAllText(sameNamed, ", second");
                // Half a second with no event is taken to show that the same-named file in the
                // other folder is not watched.
                Assert.False(changed.WaitOne(TimeSpan.FromMilliseconds(500)));

                File.AppendAllText(file, ", second");
                Assert.True(changed.WaitOne(TimeSpan.FromSeconds(5)));

                // The pause and reset keep a late event from the append from being counted as the
                // rename's.
                Thread.Sleep(200);
                changed.Reset();
                Directory.Move(Path.Combine(root, "titles"), Path.Combine(root, "renamed"));
                Assert.True(changed.WaitOne(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                // The watcher is stopped before its folder is deleted.
                watcher.Stop();
                Directory.Delete(root, true);
            }
        }
    }
}
