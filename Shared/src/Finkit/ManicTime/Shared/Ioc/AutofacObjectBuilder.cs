using Autofac;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace Finkit.ManicTime.Shared.Ioc
{
    public class AutofacObjectBuilder : IObjectBuilder
    {
        private readonly ILifetimeScope _scope;

        public AutofacObjectBuilder(ILifetimeScope scope)
        {
            _scope = scope;
        }

        /// <summary>
        /// The object is built in a scope of its own and belongs to the caller.
        /// </summary>
        public T Build<T>() where T : class
        {
            return _scope.BeginLifetimeScope(builder => builder.RegisterType<T>().ExternallyOwned()).Resolve<T>();
        }
    }
}
