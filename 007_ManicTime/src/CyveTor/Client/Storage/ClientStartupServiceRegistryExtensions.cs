using System.Reactive.Concurrency;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.StartupServices;
using CyveTor.Client.ErrorCodeHandling;
using CyveTor.Client.Licensing;
using CyveTor.Client.Licensing.Cloud;
using CyveTor.Client.Screenshots.Storage;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Storage.Timelines;
using CyveTor.Client.Synchronization;
using Newtonsoft.Json;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

namespace CyveTor.Client.Storage
{
    public static class ClientStartupServiceRegistryExtensions
    {
        /// <summary>
        /// The index, day-start, licensing and error-code services are always added; the two flags
        /// only switch off replica changes and server synchronization.
        /// </summary>
        public static IStartupServiceRegistry AddClientServices(this IStartupServiceRegistry startupServiceRegistry, bool enableMasterReplicaChanger = true, bool enableServerSynchronization = true)
        {
            startupServiceRegistry
                .Add<TimelineIndexStartupService>()
                .Add<ClientTimelineIndexUpdateStartupService>()
                .Add<DayStartShiftStartupService>()
                .Add<CloudLicenseStartupService>()
                .Add<ObservableLicenseStatusStartupService>()
                .Add<ErrorCodeResourceCacheStartupService>()
                ;
            // When false, TimelineMasterAndReplicaChangeService is left out of startup.
            if (enableMasterReplicaChanger)
            {
                startupServiceRegistry.Add<TimelineMasterAndReplicaChangeService>();
            }
            // When false, ServerSynchronizationStartupService is left out, so no server sync runs
            // at startup.
            if (enableServerSynchronization)
            {
                startupServiceRegistry.Add<ServerSynchronizationStartupService>();
            }

            return startupServiceRegistry;
        }
    }
}
