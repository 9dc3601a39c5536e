using Autofac;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.Plugins;

namespace Finkit.ManicTime.Shared.Ioc
{
    public class AutofacServiceRegistry : IServiceRegistry
    {
        private readonly IContainer _container;

        public AutofacServiceRegistry(IContainer container)
        {
            _container = container;
        }

        public void RegisterInstance<T>() where T : class
        {
            // A fresh builder for each call, so each registration is applied to _container on its
            // own.
            var builder = new ContainerBuilder();
            // One instance is made on the first resolve and then shared.
            builder.RegisterType<T>().SingleInstance();
            builder.UpdateContainer(_container);
        }

        public void RegisterInstance<T>(T instance) where T : class
        {
            var builder = new ContainerBuilder();
            // The given object itself is handed out; the container never creates another one.
            builder.RegisterInstance(instance);
            builder.UpdateContainer(_container);
        }
    }
}
