using Autofac;

namespace Finkit.ManicTime.Shared.Screenshots.Storage
{
    /// <summary>
    /// Registers one screenshot storage backend's services in the Autofac container.
    /// </summary>
    public interface IScreenshotStorageServiceProvider
    {
        void RegisterServices(ContainerBuilder builder);
    }
}
