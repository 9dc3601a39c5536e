/*
 * Autofac module that registers the local store writing components. The change factory and the
 * change generator use Autofac's default lifetime, so each resolve gets a new instance. The
 * writer, flush scheduler, pauser and timeline service are shared singletons.
 */
using Autofac;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreWritingModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LocalStoreChangeFactory>();
            builder.RegisterType<LocalStoreChangeGenerator>();

            // The single writer instance is exposed both as its own type and as ILocalStoreWriter,
            // so both resolve to the same object.
            builder.RegisterType<LocalStoreTimelineWriter>().AsSelf().As<ILocalStoreWriter>().SingleInstance();
            builder.RegisterType<TrackerFlushScheduler>().SingleInstance();
            builder.RegisterType<TrackerFlushSchedulerPauser>().SingleInstance();
            builder.RegisterType<TrackerTimelineService>().SingleInstance();
        }
    }
}
