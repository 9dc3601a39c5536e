/*
 * Registers CloudHttpClientFactory with Autofac as a single instance, so every resolution gets the
 * same factory and its dependencies.
 */
using Autofac;

namespace ManicTime.Client.Storage.CloudCommunication
{
    public class CloudCommunicationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CloudHttpClientFactory>()
                .SingleInstance();
        }
    }
}
