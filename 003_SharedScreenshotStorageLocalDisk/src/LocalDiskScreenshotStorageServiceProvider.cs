/*
 * Registers the local-disk screenshot storage services with Autofac under the "LocalDisk" key.
 * Both types are single instances, so every consumer shares one provider, one watcher and one
 * change stream.
 */
using Autofac;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Store;

namespace Shared.ScreenshotStorage.LocalDisk
{
    [ScreenshotStorageServiceProvider("LocalDisk")]
    public class LocalDiskScreenshotStorageServiceProvider : IScreenshotStorageServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterType<LocalDiskScreenshotStorageProvider>().As<IScreenshotStorageProvider>().SingleInstance();
            builder.RegisterType<LocalDiskScreenshotStoragePathResolver>().As<IScreenshotStoragePathResolver>().SingleInstance();
        }
    }
}
