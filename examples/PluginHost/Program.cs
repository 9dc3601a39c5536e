using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Plugins.Socket;

namespace PluginHost
{
    /// <summary>
    /// Plays the client application's plug-in loading: loads the plug-in assemblies named on the
    /// command line, builds each class marked [Plugin] and prints what it registered. With
    /// ZoomToken=&lt;token&gt; it then reads a timeline of each source that registered an activity
    /// fetcher, as the client would. 010 and 013 have no [Plugin] class: named on the command line,
    /// they are used as the tracker uses them.
    /// </summary>
    public static class Program
    {
        private const string ZoomTokenArgument = "ZoomToken=";

        public static int Main(string[] args)
        {
            var host = new ClientPluginHost(Console.Out);
            foreach (var path in args.Where(a => !a.StartsWith(ZoomTokenArgument)))
            {
                var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
                Console.WriteLine($"{assembly.GetName().Name} ({path})");
                host.Load(assembly);
                if (assembly == typeof(RecentFileCache).Assembly)
                    RunCustomTitle();
                if (assembly == typeof(ChromeApplicationStatusProvider).Assembly)
                    RunSocket();
            }

            var accessToken = args.FirstOrDefault(a => a.StartsWith(ZoomTokenArgument))?.Substring(ZoomTokenArgument.Length);
            if (accessToken != null)
                host.ReadTimelines(accessToken);
            return 0;
        }

        /// <summary>
        /// Starts the jump-list scan, caches a window's document and reads it back, and watches a
        /// file while it is changed.
        /// </summary>
        private static void RunCustomTitle()
        {
            var retriever = new JumpListRecentFileRetriever();
            retriever.SetIsEnabled(true);
            Console.WriteLine($"  jump-list recent files: enabled {retriever.IsEnabled}");

            var cache = new RecentFileCache();
            var window = new ApplicationInfo { MainWindowHwnd = new IntPtr(1), WindowTitle = "report - Editor" };
            cache.Cache(window, new DocumentInfo { Path = "report.txt" });
            Console.WriteLine($"  recent file cache, same window: {cache.GetOrClearFromCache(window)?.Path}");
            var retitled = new ApplicationInfo { MainWindowHwnd = window.MainWindowHwnd, WindowTitle = "notes - Editor" };
            Console.WriteLine($"  recent file cache, title changed: {cache.GetOrClearFromCache(retitled)?.Path ?? "(cleared)"}");

            var folder = Directory.CreateTempSubdirectory("PluginHost");
            var file = Path.Combine(folder.FullName, "titles", "title.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "first");
            var watcher = new CustomTitleFileWatcher(file);
            var changed = new ManualResetEventSlim();
            watcher.Changed += (sender, e) => changed.Set();
            watcher.Start();
            File.AppendAllText(file, ", second");
            Console.WriteLine($"  file watcher on {file}: changed {changed.Wait(TimeSpan.FromSeconds(5))}");
            watcher.Stop();
            folder.Delete(true);
        }

        private static void RunSocket()
        {
            var provider = new ChromeApplicationStatusProvider();
            foreach (var processName in new[] { "chrome", "firefox" })
                Console.WriteLine($"  status of {processName}: {provider.GetApplicationStatus(new ActiveProcess { ProcessName = processName }, IntPtr.Zero)}");
        }
    }
}
