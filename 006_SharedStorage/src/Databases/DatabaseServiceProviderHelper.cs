/*
 * Chooses and registers the database service provider for one database in an Autofac container.
 * The provider name comes from the app settings for that database name and type, falling back to
 * the given default. The assemblies are then scanned for a public concrete class that implements
 * IDatabaseServiceProvider and whose attribute names both that provider and that database. The
 * type found is created and asked to register its own services.
 */
namespace Shared.Storage.Databases
{
    using Autofac;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Sql;
    
    public static class DatabaseServiceProviderHelper
    {
        public static void RegisterAssemblyServices(ContainerBuilder builder, IEnumerable<Assembly> assemblies, IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseName, string databaseType, string defaultProviderName)
        {
            var providerName = appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "provider");
            providerName = providerName ?? defaultProviderName;

            var databaseServiceProviderType = FindDatabaseServiceProvider(assemblies, providerName, databaseName);
            // No match stops registration, and the exception message includes both names.
            if (databaseServiceProviderType == null)
                throw new InvalidOperationException($"Service provider '{providerName}' not found for database '{databaseName}'.");
            
            RegisterDatabaseServiceProvider(builder, databaseServiceProviderType);
        }
        
        /// <summary>
        /// Matching is exact and case-sensitive, and dynamic assemblies are skipped. If several
        /// types match, the first in assembly and type order wins. Attributes inherited from a base
        /// class are not looked at.
        /// </summary>
        public static Type FindDatabaseServiceProvider(IEnumerable<Assembly> assemblies, string providerName, string databaseName)
        {
            return assemblies
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetTypesOrEmpty()
                    .Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && t.ImplementsInterface<IDatabaseServiceProvider>()))
                .Select(t => new { Type = t, Attribute = t.GetCustomAttribute<DatabaseServiceProviderAttribute>(false) })
                .Where(x => x.Attribute != null && x.Attribute.ProviderName == providerName && x.Attribute.DatabaseName == databaseName)
                .Select(x => x.Type)
                .FirstOrDefault();
        }
        
        public static void RegisterDatabaseServiceProvider(ContainerBuilder builder, Type providerType)
        {
            // Needs a public parameterless constructor; otherwise Activator throws.
            var provider = (IDatabaseServiceProvider)Activator.CreateInstance(providerType);
            provider.RegisterServices(builder);
        }
    }
}
