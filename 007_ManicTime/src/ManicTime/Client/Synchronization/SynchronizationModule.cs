/*
 * Registers the synchronization services with Autofac; those marked SingleInstance share one
 * instance per container, while the others get a new instance each time they are resolved.
 * LocalTimelineSynchronizationDatabase is registered both as itself and as
 * ILocalTimelineSynchronizationDatabase, and each registration creates instances separately.
 */
using Autofac;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Storage.Synchronization.Screenshots;
namespace ManicTime.Client.Synchronization
{
  public class SynchronizationModule : Module
  {
    protected override void Load(ContainerBuilder builder)
    {
      builder.RegisterType<TimelineSynchronizationFactory>().SingleInstance();
      builder.RegisterType<LocalTimelineSynchronizationDatabase>();
      builder.RegisterType<TimelineSynchronizationService>();
      builder.RegisterType<ServerSynchronizationService>().SingleInstance();
      builder.RegisterType<ServerSynchronizationScheduler>().SingleInstance();
      builder.RegisterType<LocalTimelineSynchronizationDatabase>().As<ILocalTimelineSynchronizationDatabase>();
      builder.RegisterType<WebRemoteTimelineSynchronizationDatabase>().As<IRemoteTimelineSynchronizationDatabase>();
      builder.RegisterType<LocalScreenshotSynchronizationDatabase>().SingleInstance();
      builder.RegisterType<TimelineMasterAndReplicaChanger>().SingleInstance();
    }
  }
}
