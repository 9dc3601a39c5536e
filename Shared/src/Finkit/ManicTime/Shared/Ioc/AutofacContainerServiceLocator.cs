using Autofac;

namespace Finkit.ManicTime.Shared.Ioc
{
    public class AutofacContainerServiceLocator : IServiceLocator
    {
        private readonly IContainer _container;

        public AutofacContainerServiceLocator(IContainer container)
        {
            _container = container;
        }

        public T GetInstance<T>()
        {
            // Throws when T is not registered in the container.
            return _container.Resolve<T>();
        }
    }
}
