/*
 * Registers the client's storage services in Autofac: tag combination list storage, caching and
 * server synchronization; the SSL certificate exception database; the replication server
 * synchronization scheduler; and the timeline index update service. Every registration is
 * SingleInstance, so each type resolves to one shared object. The two databases are exposed only
 * through their interfaces.
 */
using Autofac;
using ManicTime.Client.Storage.SslCertificates;
using ManicTime.Client.Storage.Synchronization;
using Microsoft.CSharp.RuntimeBinder;
using ManicTime.Client.Storage.Timelines;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;

namespace ManicTime.Client.Storage
{
    public class ClientStorageModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TagCombinationListDatabase>().As<ITagCombinationListDatabase>().SingleInstance();
            builder.RegisterType<ServerTagCombinationListService>().SingleInstance();
            builder.RegisterType<SslCertificateExceptionDatabase>().As<ISslCertificateExceptionDatabase>().SingleInstance();
            builder.RegisterType<ServerTagCombinationListSynchronizationService>().SingleInstance();
            builder.RegisterType<ServerTagCombinationListSynchronizationScheduler>().SingleInstance();
            builder.RegisterType<ReplicationServerSynchronizationScheduler>().SingleInstance();
            builder.RegisterType<TagCombinationListCache>().SingleInstance();
            // A single instance means Start and StopAsync act on the same background loop and the
            // same cancellation source.
            builder.RegisterType<ClientTimelineIndexUpdateService>().SingleInstance();
        }
    }
}
