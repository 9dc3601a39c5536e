/*
 * Lets a database implementation add its services to an Autofac ContainerBuilder.
 */
using Autofac;

namespace Shared.Storage.Databases
{
    public interface IDatabaseServiceProvider
    {
        void RegisterServices(ContainerBuilder containerBuilder);
    }
}
