/*
 * Registers the tenant accessor, scope factory and settings as single shared instances; settings
 * resolve only through IMultitenancySettings.
 */
using Autofac;

namespace Shared.Storage.Multitenancy
{
    public class MultitenancyModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TenantAccessor>().SingleInstance();
            builder.RegisterType<TenantScopeFactory>().SingleInstance();

            builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        }
    }
}
