/*
 * Registers DeviceInfoReader as a single shared IDeviceInfoReader, so every consumer uses one
 * cache and one lock.
 */
using Autofac;
using Finkit.ManicTime.Shared.DeviceInformation;

namespace Shared.Storage.DeviceInformation
{
    public class DeviceInformationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<DeviceInfoReader>()
                .As<IDeviceInfoReader>()
                .SingleInstance();
        }
    }
}
