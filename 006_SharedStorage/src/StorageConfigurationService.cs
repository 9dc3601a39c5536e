/*
 * Startup step that scans the loaded assemblies and registers database service implementations for
 * the document, timeline and change-log-index stores into the existing Autofac container, plus the
 * activity report store when enabled in settings. It does all its work in StartAsync and finishes
 * synchronously; stopping does nothing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.Databases;

namespace Shared.Storage
{
    public class StorageConfigurationService : IStartupService
    {
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IContainer _container;
        /// <summary>
        /// Static and settable, read during StartAsync, so it must be assigned beforehand to affect
        /// which provider is used by default.
        /// </summary>
        public static string DefaultProviderName { get; set; }

        public StorageConfigurationService(IGlobalAppSettingsSnapshot appSettingsSnapshot, IContainer container)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
            _container = container;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var containerBuilder = new ContainerBuilder();

            // Only assemblies already loaded at this moment are scanned; ones loaded later are not
            // seen.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

            DatabaseServiceProviderHelper.RegisterAssemblyServices(containerBuilder, assemblies, _appSettingsSnapshot, "Document", DatabaseTypes.Other, DefaultProviderName);
            DatabaseServiceProviderHelper.RegisterAssemblyServices(containerBuilder, assemblies, _appSettingsSnapshot, "Timeline", DatabaseTypes.Other, DefaultProviderName);
            DatabaseServiceProviderHelper.RegisterAssemblyServices(containerBuilder, assemblies, _appSettingsSnapshot, "ChangeLogIndex", DatabaseTypes.Other, DefaultProviderName);

            var activityReportEnabled = _appSettingsSnapshot.Get<bool?>("activityReport.enabled");
            // Comparing the nullable to true skips registration both when the setting is absent
            // (null) and when it is false.
            if (activityReportEnabled == true)
            {
                DatabaseServiceProviderHelper.RegisterAssemblyServices(containerBuilder, assemblies, _appSettingsSnapshot, "ActivityReport", DatabaseTypes.Reporting, DefaultProviderName);
            }

            containerBuilder.UpdateContainer(_container);

            return Task.FromResult(StartupServiceStartResult.Ok);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }
    }
}
