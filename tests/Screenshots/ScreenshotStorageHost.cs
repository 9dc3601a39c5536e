using System;
using System.IO;
using Autofac;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Store;
using Shared.ScreenshotStorage.LocalDisk;

namespace Tests.Screenshots
{
    /// <summary>
    /// The screenshot storage as the client host builds it: the framework module, the store's
    /// folder, and the provider picked by its name, "LocalDisk".
    /// </summary>
    public sealed class ScreenshotStorageHost : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "screenshot-tests", Guid.NewGuid().ToString("N"));
        public IContainer Container { get; }
        public IScreenshotStorageProvider Storage => Container.Resolve<IScreenshotStorageProvider>();

        public ScreenshotStorageHost(bool multipleUserStorage = true)
        {
            var builder = new ContainerBuilder();
            builder.RegisterAssemblyModules(typeof(SharedModule).Assembly);
            builder.RegisterInstance(new ScreenshotStore(Folder, multipleUserStorage));
            ScreenshotStorageServiceProviderHelper.RegisterServices(builder, new[] { typeof(LocalDiskScreenshotStorageServiceProvider).Assembly }, "LocalDisk");
            Container = builder.Build();
        }

        /// <summary>
        /// Writes a file of that many bytes at the path under the store's folder.
        /// </summary>
        public string Write(string relativePath, int size)
        {
            var path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        public void Dispose()
        {
            Container.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
