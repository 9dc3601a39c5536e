using Autofac;

namespace Finkit.ManicTime.Shared.Ioc.Autofac
{
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Adds this builder's registrations to a container that is already built.
        /// </summary>
        public static void UpdateContainer(this ContainerBuilder builder, IContainer container)
        {
#pragma warning disable CS0618
            builder.Update(container);
#pragma warning restore CS0618
        }
    }
}
