using Autofac;
using ManicTime.Client.Storage.Synchronization;
namespace ManicTime.Client.Synchronization
{
  public class SynchronizationModule : Module
  {
    protected override void Load(ContainerBuilder builder)
    {
      // Singletons share state between callers. The other types get a new instance on every
      // resolve.
      // Sync core, not in the build yet: builder.RegisterType<TimelineSynchronizationFactory>().SingleInstance();
      // Sync core, not in the build yet: builder.RegisterType<LocalTimelineSynchronizationDatabase>();
      // Sync core, not in the build yet: builder.RegisterType<TimelineSynchronizationService>();
      // Sync core, not in the build yet: builder.RegisterType<ServerSynchronizationService>().SingleInstance();
      // Sync core, not in the build yet: builder.RegisterType<ServerSynchronizationScheduler>().SingleInstance();
      // Sync core, not in the build yet: builder.RegisterType<LocalTimelineSynchronizationDatabase>().As<ILocalTimelineSynchronizationDatabase>();
      // Sync core, not in the build yet: builder.RegisterType<WebRemoteTimelineSynchronizationDatabase>().As<IRemoteTimelineSynchronizationDatabase>();
      builder.RegisterType<TimelineMasterAndReplicaChanger>().SingleInstance();
    }
  }
}
