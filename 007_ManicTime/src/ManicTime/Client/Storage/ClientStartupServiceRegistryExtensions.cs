/*
 * Adds the client's startup services to a startup service registry and returns the same registry
 * so calls can be chained. Eight services are always added in the order written, covering timeline
 * indexes, day-start shifting, cloud licensing, license status, error-code resources and tag
 * combination lists. Two more, the timeline master/replica change service and server
 * synchronization, are added only when their flags are true. Both flags default to true, so a
 * plain call adds all ten.
 */
using System.Reactive.Concurrency;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.ErrorCodeHandling;
using ManicTime.Client.Licensing;
using ManicTime.Client.Licensing.Cloud;
using ManicTime.Client.Screenshots.Storage;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Storage.Timelines;
using ManicTime.Client.Synchronization;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using Newtonsoft.Json;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

namespace ManicTime.Client.Storage
{
    public static class ClientStartupServiceRegistryExtensions
    {
        public static IStartupServiceRegistry AddClientServices(this IStartupServiceRegistry startupServiceRegistry, bool enableMasterReplicaChanger = true, bool enableServerSynchronization = true)
        {
            startupServiceRegistry
                .Add<TimelineIndexStartupService>()
                .Add<ClientTimelineIndexUpdateStartupService>()
                .Add<DayStartShiftStartupService>()
                .Add<CloudLicenseStartupService>()
                .Add<ObservableLicenseStatusStartupService>()
                .Add<ErrorCodeResourceCacheStartupService>()
                .Add<TagCombinationListCacheStartupService>()
                .Add<ServerTagCombinationListSynchronizationSchedulerStartupService>()
                ;
            // Passing false leaves the master/replica change service out of the registry entirely.
            if (enableMasterReplicaChanger)
            {
                startupServiceRegistry.Add<TimelineMasterAndReplicaChangeService>();
            }
            // Passing false leaves server synchronization out, for example when the client should
            // not talk to a server.
            if (enableServerSynchronization)
            {
                startupServiceRegistry.Add<ServerSynchronizationStartupService>();
            }

            // The same registry instance is returned, so more Add calls can follow.
            return startupServiceRegistry;
        }
    }
}
