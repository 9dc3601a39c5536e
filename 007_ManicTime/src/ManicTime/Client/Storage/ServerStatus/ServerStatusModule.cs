using Autofac;

namespace ManicTime.Client.Storage.ServerStatus
{
    public class ServerStatusModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // One shared cache, so every consumer sees the same status dictionary.
            builder.RegisterType<ServerStatusCache>().SingleInstance();
        }
    }
}
