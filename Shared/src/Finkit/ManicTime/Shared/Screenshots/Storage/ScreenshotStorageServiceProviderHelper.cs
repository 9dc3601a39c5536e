using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Finkit.ManicTime.Shared.Screenshots.Storage.Store;

namespace Finkit.ManicTime.Shared.Screenshots.Storage
{
    public static class ScreenshotStorageServiceProviderHelper
    {
        /// <summary>
        /// Registers the services of the [ScreenshotStorageServiceProvider] class of that name
        /// found in the assemblies, and the directory builder they use; the program registers
        /// its ScreenshotStore.
        /// </summary>
        public static void RegisterServices(ContainerBuilder builder, IEnumerable<Assembly> assemblies, string providerName)
        {
            var providerType = assemblies
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetTypesOrEmpty()
                    .Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && t.ImplementsInterface<IScreenshotStorageServiceProvider>()))
                .FirstOrDefault(t => t.GetCustomAttribute<ScreenshotStorageServiceProviderAttribute>(false)?.ProviderName == providerName);
            if (providerType == null)
                throw new InvalidOperationException($"Screenshot storage service provider '{providerName}' not found.");

            ((IScreenshotStorageServiceProvider)Activator.CreateInstance(providerType)).RegisterServices(builder);
            builder.RegisterType<ScreenshotDirectoryBuilder>().SingleInstance();
        }
    }
}
