/*
 * Tags a database service provider class with the provider name and database name that
 * DatabaseServiceProviderHelper matches when choosing a provider.
 */
namespace Shared.Storage.Databases
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public class DatabaseServiceProviderAttribute : Attribute
    {
        public string ProviderName { get; private set; }
        public string DatabaseName { get; private set; }
        
        public DatabaseServiceProviderAttribute(string providerName, string databaseName)
        {
            ProviderName = providerName;
            DatabaseName = databaseName;
        }
    }
}
