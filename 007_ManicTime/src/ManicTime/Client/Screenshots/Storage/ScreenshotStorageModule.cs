/*
 * Registers the screenshot capture-state database in Autofac as one shared instance.
 */
using Autofac;

namespace ManicTime.Client.Screenshots.Storage
{
    public class ScreenshotStorageModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ScreenshotCaptureStateDatabase>().SingleInstance();
        }
    }
}
